using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using SydeTor.Abstractions.Security;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Scripting;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Runs a C# service: the <c>source</c> in its config is a C# script over
/// <see cref="ServiceCodeGlobals"/> (the call's <c>Input</c>, the governed <c>Web</c> and
/// <c>Files</c>, <c>Progress</c> and <c>Cancellation</c>). The script's return value is the
/// service's output: a string as it is, anything else as JSON.
/// </summary>
public sealed class CSharpServiceAdapter(
    IServiceHttpClient http,
    ICredentialStore? credentials = null,
    IServiceFileWorkspace? workspace = null) : IServiceKindAdapter
{
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .WithReferences(typeof(ServiceCodeGlobals).Assembly, typeof(JsonSerializer).Assembly)
        .WithImports("System", "System.Collections.Generic", "System.Linq", "System.Text", "System.Text.Json", "System.Threading.Tasks");

    public ServiceKind Kind => ServiceKind.CSharp;

    /// <summary>Compiles <paramref name="source"/> without running it; the error lists the first compiler errors.</summary>
    public static (bool Ok, string? Error) Validate(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return (false, "Source is required.");
        var errors = Create(source).Compile()
            .Where(d => d.Severity == DiagnosticSeverity.Error)
            .ToList();
        return errors.Count == 0 ? (true, null) : (false, string.Join(" ", errors.Take(5).Select(e => e.ToString())));
    }

    public async Task<ServiceCallResult> InvokeAsync(ServiceDefinition service, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        // A service's source is as dangerous as code the agent runs itself, so the same gate answers.
        await ExecutionResourceBoundary.CheckUnclassifiedAsync("service.csharp", service.Name, ct).ConfigureAwait(false);
        var source = service.Config.GetValueOrDefault("source");
        var (ok, error) = Validate(source ?? string.Empty);
        if (!ok) return ServiceCallResult.Fail("C# didn't compile: " + error);

        var globals = new ServiceCodeGlobals
        {
            Input = new Dictionary<string, object?>(args),
            Web = new ScriptWeb(http, ct, credentials, service.CredentialRef),
            Files = workspace is null ? null : new ScriptFiles(workspace, ct),
            Cancellation = ct,
        };
        var state = await Create(source!).RunAsync(globals, ct).ConfigureAwait(false);
        return ServiceCallResult.Success(state.ReturnValue switch
        {
            null => null,
            string text => text,
            var value => JsonSerializer.Serialize(value),
        });
    }

    private static Script<object?> Create(string source) =>
        CSharpScript.Create<object?>(source, Options, typeof(ServiceCodeGlobals));
}
