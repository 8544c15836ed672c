/*
 * Keeps procedure histories in a process-local dictionary with optimistic concurrency on writes.
 * Reads go straight to the concurrent dictionary. Writes go through CompareExchangeAsync, which
 * stores a replacement only when the caller's expected version matches the stored one. A caller
 * reads, builds a replacement and retries on false.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Procedures;

public sealed class InMemoryAgentProcedureStore : IAgentProcedureStore
{
    private readonly ConcurrentDictionary<AgentProcedureKey, AgentProcedureHistory> _entries = new();
    /// <summary>
    /// Serializes compare-exchange so the version check and the write act as one step; reads never
    /// take this lock.
    /// </summary>
    private readonly object _gate = new();

    public Task<AgentProcedureHistory?> GetAsync(
        AgentProcedureKey key,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _entries.TryGetValue(key, out var h);
        return Task.FromResult(h);
    }

    public Task<bool> CompareExchangeAsync(
        AgentProcedureKey key,
        long expectedVersion,
        AgentProcedureHistory replacement,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A missing key counts as version 0, so the first write must pass expectedVersion 0;
            // with stored version 3 and expected 3, version 4 is stored.
            var current = _entries.TryGetValue(key, out var h) ? h.Version : 0L;
            if (current != expectedVersion)
            {
                return Task.FromResult(false);
            }

            // Author's replacement carries an optimistic Version; the store
            // authors its own next version (expectedVersion + 1) so the
            // monotonic invariant holds regardless of what the caller
            // passed in for `Version` on the replacement record.
            _entries[key] = replacement with { Version = expectedVersion + 1L };
            return Task.FromResult(true);
        }
    }

    public Task<IReadOnlyList<AgentProcedureHistory>> ListAsync(
        string profileId,
        string agentId,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Scans every entry and matches the history's own key fields with case-sensitive ordinal
        // comparison; ToArray fixes the result set so later writes don't change it.
        var rows = _entries.Values
            .Where(h =>
                string.Equals(h.Key.ProfileId, profileId, StringComparison.Ordinal)
                && string.Equals(h.Key.AgentId, agentId, StringComparison.Ordinal))
            .ToArray();
        return Task.FromResult<IReadOnlyList<AgentProcedureHistory>>(rows);
    }
}
