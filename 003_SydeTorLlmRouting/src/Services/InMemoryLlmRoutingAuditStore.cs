/*
 * The routing audit store the router uses when the host registers none: it keeps the newest
 * 10,000 entries in memory, in append order, and answers queries newest first. Durable audit is
 * part of the router's contract, so a host that needs the trail across restarts registers its own
 * ILlmRoutingAuditStore before AddSydeTorLlmRouting.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public sealed class InMemoryLlmRoutingAuditStore : ILlmRoutingAuditStore
{
    private const int Capacity = 10_000;
    private readonly LinkedList<LlmRoutingAuditEntry> _entries = new();

    public Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_entries)
        {
            _entries.AddLast(entry);
            while (_entries.Count > Capacity) _entries.RemoveFirst();
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(LlmRoutingAuditQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        lock (_entries)
        {
            IReadOnlyList<LlmRoutingAuditEntry> matches = _entries.Reverse()
                .Where(e => Matches(query.AuditId, e.AuditId) && Matches(query.CorrelationId, e.CorrelationId)
                            && Matches(query.SessionId, e.SessionId) && Matches(query.TurnId, e.TurnId)
                            && Matches(query.EventKind, e.EventKind) && Matches(query.FunctionType, e.FunctionType)
                            && (query.FunctionTypes is not { Count: > 0 } types || types.Contains(e.FunctionType, StringComparer.OrdinalIgnoreCase)))
                .Take(Math.Max(0, query.Limit))
                .ToList();
            return Task.FromResult(matches);
        }
    }

    private static bool Matches(string? wanted, string? actual)
        => string.IsNullOrEmpty(wanted) || string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase);
}
