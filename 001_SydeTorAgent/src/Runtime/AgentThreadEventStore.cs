using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Runtime;

/// <summary>Telemetry recorded for one agent turn.</summary>
public sealed record AgentTurnTelemetry(DateTime TimestampUtc, string TurnId, Guid ProfileId, string ProfileName, string ConversationId, bool Errored, int ToolCallCount, int ToolErrorCount, TimeSpan Duration, string ProviderOverride, string ModelOverride);

/// <summary>Durable or in-memory projection of one agent thread.</summary>
public interface IAgentThreadEventStore
{
    /// <summary>Appends an event to a thread turn.</summary>
    Task<AgentThreadItem> AppendAsync(string threadId, Guid turnId, string eventId, TurnEvent turnEvent, CancellationToken ct = default);
    /// <summary>Gets the snapshot of a thread.</summary>
    Task<AgentThreadSnapshot> GetThreadAsync(string threadId, CancellationToken ct = default);
    /// <summary>Gets one turn snapshot by its turn id.</summary>
    Task<AgentThreadTurnSnapshot> GetTurnAsync(string threadId, Guid turnId, CancellationToken ct = default);
    /// <summary>Lists the turn snapshots of a thread.</summary>
    Task<IReadOnlyList<AgentThreadTurnSnapshot>> ListTurnsAsync(string threadId, CancellationToken ct = default);
    /// <summary>Reads a page of thread items after a cursor.</summary>
    Task<AgentThreadItemPage> ReadItemsAsync(string threadId, AgentThreadCursor after, int take = 200, CancellationToken ct = default);

    /// <summary>Reads a page of thread items of the selected kinds after a cursor.</summary>
    public async Task<AgentThreadItemPage> ReadItemsByKindAsync(string threadId, AgentThreadCursor after, IReadOnlySet<AgentThreadItemKind> kinds, int take = 200, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        // Bounds the requested page size to 1 through 1000.
        if (take is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(take), "Page size must be between 1 and 1000.");
        // With no kinds selected, nothing can match, so the caller's cursor comes back unchanged
        // without any read.
        if (kinds.Count == 0) return new AgentThreadItemPage([], after, false);
        var selected = new List<AgentThreadItem>(take);
        var current = after;
        while (selected.Count < take)
        {
            // Always fetches the maximum of 1000 regardless of take, because filtered-out items
            // are dropped and small fetches would mean more round trips.
            var page = await ReadItemsAsync(threadId, current, 1000, ct).ConfigureAwait(false);
            foreach (var item in page.Items)
            {
                if (!kinds.Contains(item.Kind)) continue;
                selected.Add(item);
                // Returning the matched item's own sequence rather than the page cursor keeps any
                // later items on this fetched page readable by the next call. More remain if the
                // store had more, or if this item sits before the page's end.
                if (selected.Count == take) return new AgentThreadItemPage(selected, new(item.Sequence), page.HasMore || item.Sequence < page.NextCursor.Sequence);
            }
            current = page.NextCursor;
            // At the end of the stream the page may hold fewer than take items, or none.
            if (!page.HasMore) return new AgentThreadItemPage(selected, current, false);
        }
        return new AgentThreadItemPage(selected, current, false);
    }
}

/// <summary>Client position in a thread item stream.</summary>
public readonly record struct AgentThreadCursor(long Sequence)
{
    /// <summary>Beginning of the thread.</summary>
    public static AgentThreadCursor Start => new(0);
}

/// <summary>Materialized state for a thread.</summary>
public sealed record AgentThreadSnapshot(string ThreadId, AgentThreadStatus Status, long LastSequence, IReadOnlyList<Guid> ActiveTurnIds, Guid? LastTurnId, DateTimeOffset CreatedUtc, DateTimeOffset UpdatedUtc);

/// <summary>Materialized state for one stream-local turn.</summary>
public sealed record AgentThreadTurnSnapshot(string ThreadId, Guid TurnId, string StreamTurnId, AgentThreadTurnStatus Status, long FirstSequence, long LastSequence, DateTimeOffset StartedUtc, DateTimeOffset UpdatedUtc, DateTimeOffset? CompletedUtc);
