/*
 * Keeps each thread's turn events in memory and gives every appended event a thread-wide sequence
 * number. It also tracks per-turn status and timestamps derived from those events. AppendAsync is
 * idempotent on event id: a retry with equivalent content returns the stored item, while a retry
 * with different content throws. The concurrent dictionary only creates thread entries; each
 * thread's own Sync lock guards all its state, and every reader takes that lock and returns
 * snapshots or items rebuilt by CloneItem. Thread ids are trimmed before lookup, so " a" and "a"
 * share one thread, while event ids are compared as given.
 */
using System.Collections.Concurrent;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

public sealed class InMemoryAgentThreadEventStore : IAgentThreadEventStore
{
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keyed by trimmed thread id with ordinal comparison; nothing in this class removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, ThreadState> _threads =
        new(StringComparer.Ordinal);

    public InMemoryAgentThreadEventStore(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task<AgentThreadItem> AppendAsync(
        string threadId, Guid turnId, string eventId, TurnEvent turnEvent, CancellationToken ct = default)
    {
        ValidateThreadAndTurn(threadId, turnId);
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        if (eventId.Length > 256)
        {
            throw new ArgumentException(
                "Event id cannot exceed 256 characters.",
                nameof(eventId));
        }

        ArgumentNullException.ThrowIfNull(turnEvent);
        ct.ThrowIfCancellationRequested();

        var normalizedThreadId = threadId.Trim();
        // GetOrAdd may run the factory more than once under contention, but only one ThreadState
        // is kept, so all callers lock the same object.
        var thread = _threads.GetOrAdd(normalizedThreadId, id => new ThreadState(id));

        lock (thread.Sync)
        {
            ct.ThrowIfCancellationRequested();
            var now = _timeProvider.GetUtcNow();
            var kind = GetKind(turnEvent);
            var frozenEvent = AgentThreadEventPolicy.Freeze(turnEvent);
            // A duplicate event id with the same turn, kind and equivalent frozen content returns
            // the stored item with its original sequence and timestamp, and no new sequence is
            // used.
            if (thread.ItemsByEventId.TryGetValue(eventId, out var existing))
            {
                if (existing.TurnId != turnId
                    || existing.Kind != kind
                    || !EventsEquivalent(existing.Event, frozenEvent))
                {
                    throw new InvalidOperationException(
                        $"Event id '{eventId}' was retried with different durable content.");
                }

                return Task.FromResult(CloneItem(existing));
            }

            // The policy sees the turn as it was before this event, or null for a turn's first
            // event, so it judges the new event against the current state.
            thread.Turns.TryGetValue(turnId, out var existingTurn);
            var existingTurnSnapshot = existingTurn is null
                ? null
                : CreateTurnSnapshot(thread.ThreadId, existingTurn);
            AgentThreadEventPolicy.ValidateAppend(
                existingTurnSnapshot, turnId, frozenEvent);

            // The turn is created only after validation passes, so a rejected first event leaves
            // no empty turn behind.
            if (!thread.Turns.TryGetValue(turnId, out var turn))
            {
                // The stream turn id is taken from the event, separate from the durable Guid key.
                turn = new MutableTurn(turnId, frozenEvent.TurnId, now);
                thread.Turns.Add(turnId, turn);
                thread.TurnOrder.Add(turnId);
            }

            // LastSequence starts at 0, so a thread's first item gets sequence 1; checked makes
            // overflow throw instead of wrapping to negative.
            var sequence = checked(thread.LastSequence + 1);
            thread.LastSequence = sequence;

            var item = new AgentThreadItem(
                normalizedThreadId, turnId, eventId, sequence, kind, frozenEvent, now);
            // Items grows in sequence order, which the paging reads rely on when filtering without
            // sorting.
            thread.Items.Add(item);
            thread.ItemsByEventId.Add(eventId, item);

            // Only the turn's first item sets FirstSequence; later appends move LastSequence
            // forward.
            turn.FirstSequence ??= sequence;
            turn.LastSequence = sequence;
            turn.UpdatedUtc = now;
            // Status follows the latest event, and every non-Running status restamps CompletedUtc
            // with this append's time.
            turn.Status = AgentThreadEventPolicy.StatusAfter(frozenEvent);
            if (turn.Status != AgentThreadTurnStatus.Running)
            {
                turn.CompletedUtc = now;
            }

            thread.CreatedUtc ??= now;
            thread.UpdatedUtc = now;
            // Callers get a new record from CloneItem with the event passed through Freeze again,
            // not the stored item.
            return Task.FromResult(CloneItem(item));
        }
    }

    public Task<AgentThreadSnapshot?> GetThreadAsync(
        string threadId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        ct.ThrowIfCancellationRequested();
        // An unknown thread yields null rather than an exception.
        if (!_threads.TryGetValue(threadId.Trim(), out var state))
        {
            return Task.FromResult<AgentThreadSnapshot?>(null);
        }

        lock (state.Sync)
        {
            return Task.FromResult<AgentThreadSnapshot?>(CreateThreadSnapshot(state));
        }
    }

    public Task<AgentThreadTurnSnapshot?> GetTurnAsync(
        string threadId, Guid turnId, CancellationToken ct = default)
    {
        ValidateThreadAndTurn(threadId, turnId);
        ct.ThrowIfCancellationRequested();
        if (!_threads.TryGetValue(threadId.Trim(), out var state))
        {
            return Task.FromResult<AgentThreadTurnSnapshot?>(null);
        }

        lock (state.Sync)
        {
            return Task.FromResult(
                state.Turns.TryGetValue(turnId, out var turn)
                    ? CreateTurnSnapshot(state.ThreadId, turn)
                    : null);
        }
    }

    public Task<IReadOnlyList<AgentThreadTurnSnapshot>> ListTurnsAsync(
        string threadId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        ct.ThrowIfCancellationRequested();
        if (!_threads.TryGetValue(threadId.Trim(), out var state))
        {
            return Task.FromResult<IReadOnlyList<AgentThreadTurnSnapshot>>(
                Array.Empty<AgentThreadTurnSnapshot>());
        }

        lock (state.Sync)
        {
            // TurnOrder keeps turns in the order their first event was appended.
            return Task.FromResult<IReadOnlyList<AgentThreadTurnSnapshot>>(
                state.TurnOrder
                    .Select(id => CreateTurnSnapshot(state.ThreadId, state.Turns[id]))
                    .ToArray());
        }
    }

    public Task<AgentThreadItemPage> ReadItemsAsync(
        string threadId, AgentThreadCursor after, int take = 200, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        if (after.Sequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(after), "Cursor sequence cannot be negative.");
        }
        if (take is < 1 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(take), "Page size must be between 1 and 1000.");
        }
        ct.ThrowIfCancellationRequested();
        if (!_threads.TryGetValue(threadId.Trim(), out var state))
        {
            return Task.FromResult(new AgentThreadItemPage(
                Array.Empty<AgentThreadItem>(), after, false));
        }

        lock (state.Sync)
        {
            // One extra item beyond take is fetched to detect hasMore. For example, with sequences
            // 1 to 5, after 1 and take 2, selected is 2, 3, 4, so the page holds 2 and 3, hasMore
            // is true and the next cursor is 3.
            var selected = state.Items
                .Where(item => item.Sequence > after.Sequence)
                .Take(take + 1)
                .ToArray();
            var hasMore = selected.Length > take;
            var page = selected.Take(take).Select(CloneItem).ToArray();
            // An empty page hands back the caller's cursor unchanged, so polling resumes from the
            // same position.
            var next = page.Length == 0
                ? after
                : new AgentThreadCursor(page[^1].Sequence);
            return Task.FromResult(new AgentThreadItemPage(page, next, hasMore));
        }
    }

    public Task<AgentThreadItemPage> ReadItemsByKindAsync(
        string threadId,
        AgentThreadCursor after,
        IReadOnlySet<AgentThreadItemKind> kinds,
        int take = 200,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        ArgumentNullException.ThrowIfNull(kinds);
        if (after.Sequence < 0) throw new ArgumentOutOfRangeException(nameof(after));
        if (take is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(take));
        ct.ThrowIfCancellationRequested();
        // An empty kinds set returns an empty page with the original cursor, the same as an
        // unknown thread.
        if (kinds.Count == 0 || !_threads.TryGetValue(threadId.Trim(), out var state))
        {
            return Task.FromResult(new AgentThreadItemPage(
                Array.Empty<AgentThreadItem>(), after, false));
        }
        lock (state.Sync)
        {
            // The next cursor is the sequence of the last matching item returned, so later calls
            // continue after it.
            var selected = state.Items
                .Where(item => item.Sequence > after.Sequence
                    && kinds.Contains(item.Kind))
                .Take(take + 1)
                .ToArray();
            var page = selected.Take(take).Select(CloneItem).ToArray();
            return Task.FromResult(new AgentThreadItemPage(
                page,
                page.Length == 0 ? after : new AgentThreadCursor(page[^1].Sequence),
                selected.Length > take));
        }
    }

    private static AgentThreadSnapshot CreateThreadSnapshot(ThreadState state)
    {
        var running = state.TurnOrder.Where(
            id => state.Turns[id].Status == AgentThreadTurnStatus.Running).ToArray();
        // The latest turn is the one owning the newest item, which is not necessarily the last
        // entry in TurnOrder.
        var latest = state.Items.Count == 0
            ? null
            : state.Turns[state.Items[^1].TurnId];
        // Any running turn makes the thread Running; otherwise a latest turn that is Failed or
        // Canceled makes it Failed, and anything else is Idle. For example, turn A failed and turn
        // B then completed gives Idle, because B owns the newest item.
        var status = running.Length > 0
            ? AgentThreadStatus.Running
            : latest?.Status is AgentThreadTurnStatus.Failed or AgentThreadTurnStatus.Canceled
                ? AgentThreadStatus.Failed
                : AgentThreadStatus.Idle;
        // A thread whose first append was rejected still exists with no items; its snapshot
        // reports Idle with Unix epoch timestamps.
        var updated = state.UpdatedUtc ?? _unixEpoch;
        return new AgentThreadSnapshot(
            state.ThreadId,
            status,
            state.LastSequence,
            running,
            latest?.TurnId,
            state.CreatedUtc ?? updated,
            updated);
    }

    private static AgentThreadTurnSnapshot CreateTurnSnapshot(
        string threadId, MutableTurn turn)
    {
        // A turn with no items yet would report FirstSequence 0, though Append always sets it in
        // the same lock as creating the turn.
        return new AgentThreadTurnSnapshot(
            threadId,
            turn.TurnId,
            turn.StreamTurnId,
            turn.Status,
            turn.FirstSequence ?? 0,
            turn.LastSequence,
            turn.StartedUtc,
            turn.UpdatedUtc,
            turn.CompletedUtc);
    }

    private static AgentThreadItemKind GetKind(TurnEvent turnEvent) =>
        AgentThreadEventPolicy.GetKind(turnEvent);

    private static AgentThreadItem CloneItem(AgentThreadItem item) =>
        item with { Event = AgentThreadEventPolicy.Freeze(item.Event) };

    private static bool EventsEquivalent(TurnEvent left, TurnEvent right) =>
        AgentThreadEventPolicy.Equivalent(left, right);

    private static void ValidateThreadAndTurn(string threadId, Guid turnId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(threadId);
        // Guid.Empty is rejected, so every stored turn has a real id.
        if (turnId == Guid.Empty)
        {
            throw new ArgumentException("A durable turn id is required.", nameof(turnId));
        }
    }

    private static readonly DateTimeOffset _unixEpoch = DateTimeOffset.UnixEpoch;

    /// <summary>
    /// Holds all state for one thread; every member is read or changed only under Sync.
    /// </summary>
    private sealed class ThreadState(string threadId)
    {
        public object Sync { get; } = new();
        public string ThreadId { get; } = threadId;
        public Dictionary<Guid, MutableTurn> Turns { get; } = [];
        public List<Guid> TurnOrder { get; } = [];
        public List<AgentThreadItem> Items { get; } = [];
        public Dictionary<string, AgentThreadItem> ItemsByEventId { get; } =
            new(StringComparer.Ordinal);
        public long LastSequence { get; set; }
        public DateTimeOffset? CreatedUtc { get; set; }
        public DateTimeOffset? UpdatedUtc { get; set; }
    }

    /// <summary>
    /// Status holds the enum default until the first append sets it through StatusAfter.
    /// </summary>
    private sealed class MutableTurn(Guid turnId, string streamTurnId, DateTimeOffset startedUtc)
    {
        public Guid TurnId { get; } = turnId;
        public string StreamTurnId { get; } = streamTurnId;
        public AgentThreadTurnStatus Status { get; set; }
        public long? FirstSequence { get; set; }
        public long LastSequence { get; set; }
        public DateTimeOffset StartedUtc { get; } = startedUtc;
        public DateTimeOffset UpdatedUtc { get; set; } = startedUtc;
        public DateTimeOffset? CompletedUtc { get; set; }
    }
}
