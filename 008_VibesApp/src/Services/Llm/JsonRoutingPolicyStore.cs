using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// File-backed routing policy for the host (VibesDataPaths.RoutingPolicyPath): the policy with the
/// revision it was written under. Policies are normalized before they are stored or handed out.
/// </summary>
public sealed class JsonRoutingPolicyStore : IRoutingPolicyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _lock = new();
    private RoutingPolicySnapshot _current;

    public JsonRoutingPolicyStore(VibesDataPaths paths)
    {
        _path = paths.RoutingPolicyPath;
        _current = Load(_path);
    }

    /// <summary>A missing or unreadable file gives the default policy under an empty revision.</summary>
    private static RoutingPolicySnapshot Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<RoutingPolicySnapshot>(File.ReadAllText(path)) is { } stored)
                return stored with { Policy = RoutingPolicy.NormalizeUntrusted(stored.Policy) };
        }
        catch { /* fall back to the default */ }
        return new RoutingPolicySnapshot(RoutingPolicy.Default, "");
    }

    public Task<RoutingPolicy> GetAsync(CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult(_current.Policy);
    }

    public Task SetAsync(RoutingPolicy policy, CancellationToken ct = default)
    {
        lock (_lock)
            Write(policy, Guid.NewGuid().ToString("N"));
        return Task.CompletedTask;
    }

    public Task<RoutingPolicySnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult(_current);
    }

    public Task<RoutingPolicyConditionalWriteResult> TrySetAsync(
        RoutingPolicy policy,
        RoutingPolicySnapshot expected,
        string mutationRevision,
        CancellationToken ct = default)
    {
        lock (_lock)
        {
            // The same mutation revision again is a retry of a write that already applied.
            if (_current.MutationRevision == mutationRevision)
                return Task.FromResult(new RoutingPolicyConditionalWriteResult(RoutingPolicyConditionalWriteStatus.Applied, _current.Policy, _current.MutationRevision));
            if (_current.MutationRevision != expected.MutationRevision || _current.Policy != RoutingPolicy.NormalizeUntrusted(expected.Policy))
                return Task.FromResult(new RoutingPolicyConditionalWriteResult(RoutingPolicyConditionalWriteStatus.Conflict, _current.Policy, _current.MutationRevision));
            Write(policy, mutationRevision);
            return Task.FromResult(new RoutingPolicyConditionalWriteResult(RoutingPolicyConditionalWriteStatus.Applied, _current.Policy, _current.MutationRevision));
        }
    }

    private void Write(RoutingPolicy policy, string revision)
    {
        _current = new RoutingPolicySnapshot(RoutingPolicy.NormalizeUntrusted(policy), revision);
        File.WriteAllText(_path, JsonSerializer.Serialize(_current, JsonOptions));
    }
}
