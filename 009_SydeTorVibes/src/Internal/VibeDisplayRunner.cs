using System.Collections.Concurrent;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using SydeTor.Abstractions.Security;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>How a value shows: an optional icon, the text, a colour (a token such as "green" or a #hex) and an optional badge.</summary>
public sealed class VibeDisplayResult
{
    public string? Icon { get; set; }
    public string Text { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? Badge { get; set; }
}

/// <summary>What a field's display code sees: the value, the whole record's values and the field.</summary>
public sealed class VibeDisplayGlobals
{
    public object? Value { get; init; }
    public IReadOnlyDictionary<string, object?> Values { get; init; } = new Dictionary<string, object?>();
    public VibeField Field { get; init; } = null!;
}

/// <summary>
/// Runs a field's display code, a C# script over <see cref="VibeDisplayGlobals"/> that returns a
/// <see cref="VibeDisplayResult"/> or the text to show. Code that fails to compile or run gives null, so
/// the value shows as plain text. Compiled scripts are kept per code.
/// </summary>
public static class VibeDisplayRunner
{
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .WithReferences(typeof(VibeDisplayResult).Assembly)
        .WithImports("System", "System.Linq", "System.Collections.Generic", "SydeTor.Vibes.Internal");

    private static readonly ConcurrentDictionary<string, Script<object?>> Compiled = new();

    public static async Task<VibeDisplayResult?> RenderAsync(VibeField field, object? value, IReadOnlyDictionary<string, object?> values, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(field.DisplayCode))
            return null;
        try
        {
            // Display code is authored code like a service's, so the same execution gate answers.
            await ExecutionResourceBoundary.CheckUnclassifiedAsync("display.csharp", field.Name, ct).ConfigureAwait(false);
            var script = Compiled.GetOrAdd(field.DisplayCode, code =>
            {
                var s = CSharpScript.Create<object?>(code, Options, typeof(VibeDisplayGlobals));
                s.Compile(ct);
                return s;
            });
            var state = await script.RunAsync(new VibeDisplayGlobals { Value = value, Values = values, Field = field }, ct).ConfigureAwait(false);
            return state.ReturnValue switch
            {
                null => null,
                VibeDisplayResult result => result,
                var other => new VibeDisplayResult { Text = other.ToString() ?? string.Empty },
            };
        }
        catch (Exception ex) when (ex is CompilationErrorException or InvalidOperationException or ArgumentException or FormatException or NullReferenceException or InvalidCastException)
        {
            return null;
        }
    }
}
