using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Agents;

/// <summary>Outcome of saving a tool: its stored name, or the compiler's complaint.</summary>
public sealed record VibeToolDefineResult(bool Ok, string Name, string? Error);

/// <summary>Outcome of one tool call: its output, or why it failed.</summary>
public sealed record VibeToolCallResult(bool Ok, string? Result, string? Error);

/// <summary>
/// An app's C# tools (<see cref="VibeAppDefinition.Tools"/>): saves them once their code compiles,
/// runs them through the services part's C# adapter with the app's HTTP client, and deletes them.
/// Tools the user writes here are approved; only approved tools run.
/// </summary>
public sealed class VibeDynamicToolHost(VibeAppDefinition app, IVibeStore store, IServiceHttpClient http)
{
    public async Task<VibeToolDefineResult> DefineAsync(string name, string description, string csharp, IReadOnlyList<VibeToolParam> parameters,
        string? returns, string? sampleInputJson, CancellationToken ct = default)
    {
        name = name.Trim();
        var (ok, error) = CSharpServiceAdapter.Validate(csharp);
        if (!ok)
            return new VibeToolDefineResult(false, name, error);

        var tool = Find(name);
        if (tool is null)
        {
            tool = new VibeAgentTool { Name = name, Approved = true };
            app.Tools.Add(tool);
        }
        tool.Description = description;
        tool.Csharp = csharp;
        tool.Parameters = parameters.ToList();
        tool.Returns = returns;
        tool.SampleInputJson = sampleInputJson;
        await store.UpdateAppAsync(app, ct).ConfigureAwait(false);
        return new VibeToolDefineResult(true, tool.Name, null);
    }

    public async Task<VibeToolCallResult> CallAsync(string name, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        var tool = Find(name.Trim());
        if (tool is null)
            return new VibeToolCallResult(false, null, $"The app has no tool named {name}.");
        if (!tool.Approved)
            return new VibeToolCallResult(false, null, $"{tool.Name} is blocked until it is approved.");

        var service = new ServiceDefinition { Name = tool.Name, Kind = ServiceKind.CSharp, Config = { ["source"] = tool.Csharp } };
        var result = await new CSharpServiceAdapter(http).InvokeAsync(service, args, ct).ConfigureAwait(false);
        tool.LastRunUtc = DateTime.UtcNow;
        tool.LastRunStatus = result.Ok ? "ok" : "error";
        await store.UpdateAppAsync(app, ct).ConfigureAwait(false);
        return new VibeToolCallResult(result.Ok, result.Output, result.Error);
    }

    public async Task DeleteAsync(string name, CancellationToken ct = default)
    {
        if (Find(name.Trim()) is { } tool && app.Tools.Remove(tool))
            await store.UpdateAppAsync(app, ct).ConfigureAwait(false);
    }

    private VibeAgentTool? Find(string name)
        => app.Tools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
}
