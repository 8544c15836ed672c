namespace SydeTor.Agent.Catalog;

using System.Collections.Concurrent;

/// <summary>
/// Process-local broker for <see cref="IAgentToolProgressBroker"/>.
/// </summary>
/// <remarks>
/// Tools report state on any thread via <see cref="Report"/>; the UI
/// subscribes via <see cref="Updated"/> to paint a live status line
/// above the composer while the turn is mid-flight.
///
/// Per-call entries are removed when the tool finishes (the
/// <see cref="Track"/> registration disposes), so entries don't leak.
///
/// The cancel path is what the user sees when they press the composer's
/// stop button. <see cref="Cancel"/> cancels the tool's cancellation
/// source (so cooperative tools exit cleanly via
/// <see cref="System.OperationCanceledException"/>) AND marks the call
/// id as user-cancelled. Callers read
/// <see cref="WasCancelledByUser"/> after the tool returns to tell a
/// user cancel apart from a silence-watchdog cancel.
/// </remarks>
public sealed class InMemoryAgentToolProgressBroker : IAgentToolProgressBroker
{
    /// <summary>
    /// Entries are keyed by tool-call id with exact, case-sensitive matching. An entry lives from
    /// Track until its registration is disposed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _tracked = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds user-cancelled ids in the order they were marked, so the oldest can be evicted once
    /// more than MaxRememberedCancellations are held.
    /// </summary>
    private readonly ConcurrentQueue<string> _cancelledOrder = new();
    private readonly ConcurrentDictionary<string, byte> _cancelledByUser = new(StringComparer.Ordinal);
    private const int MaxRememberedCancellations = 64;

    public event Action<ToolProgressUpdate>? Updated;

    public void Report(string toolCallId, string status, double? fraction = null)
    {
        // Blank ids and blank or whitespace-only statuses are dropped without raising an event.
        if (string.IsNullOrWhiteSpace(toolCallId) || string.IsNullOrWhiteSpace(status))
        {
            return;
        }
        if (!_tracked.TryGetValue(toolCallId, out Entry? entry))
        {
            // Tool didn't go through Track — silently drop. Progress
            // events without a tracked call can't be wired back into
            // a UI affordance and adding a fallback ancestor-walk
            // here would mask wiring bugs.
            return;
        }
        var update = new ToolProgressUpdate(
            ToolCallId: toolCallId,
            ToolName: entry.ToolName,
            Status: status.Trim(),
            Fraction: fraction is null ? null : Math.Clamp(fraction.Value, 0.0, 1.0),
            At: DateTimeOffset.UtcNow);
        entry.Latest = update;
        // Reports are evidence that the tool is still doing useful work.
        // The silence watchdog is therefore restarted on every report,
        // including repeated status text from bounded retry loops.
        entry.RestartSilenceWatchdog();
        RaiseUpdated(update);
    }

    public void ReportCurrent(string status, double? fraction = null)
    {
        // Wraps Report with the ambient tool-call id — saves the
        // tool body from threading toolCallId through every progress
        // call site. No-op outside a tool dispatch (AsyncLocal is
        // unset), so tools whose runner doesn't bind the context
        // simply don't generate progress events.
        string? id = ToolProgressContext.CurrentToolCallId;
        if (id is not null)
        {
            Report(id, status, fraction);
        }
    }

    public IDisposable Track(
        string toolCallId,
        string toolName,
        CancellationTokenSource cancellation,
        TimeSpan silenceBudget)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentNullException.ThrowIfNull(cancellation);

        // Clear any stale cancellation for this id — same tool_calls.id
        // can recur across rounds (sequential rounds in particular), and
        // a leftover _cancelledByUser entry from a prior turn would
        // misclassify the new tool's silence-watchdog cancel as a user
        // cancel.
        _cancelledByUser.TryRemove(toolCallId, out _);

        var entry = new Entry(toolName ?? string.Empty, cancellation, silenceBudget);
        _tracked[toolCallId] = entry;
        entry.RestartSilenceWatchdog();
        return new Registration(this, toolCallId);
    }

    /// <summary>
    /// Returns false for a blank or untracked id. Returns true only when the token source was
    /// actually signalled.
    /// </summary>
    public bool Cancel(string toolCallId)
    {
        if (string.IsNullOrWhiteSpace(toolCallId) || !_tracked.TryGetValue(toolCallId, out Entry? entry))
        {
            return false;
        }
        // The id is marked before the token fires. Code that sees the cancellation and then calls
        // WasCancelledByUser already gets true.
        RememberCancellation(toolCallId);

        // Push a "cancelled" update so the UI flips to a terminal state
        // immediately and tools still in flight see the cancel via their
        // CancellationToken. The entry stays tracked until the tool
        // actually returns and its registration disposes.
        var update = new ToolProgressUpdate(
            ToolCallId: toolCallId,
            ToolName: entry.ToolName,
            Status: "Stopping — cancelled by you…",
            Fraction: entry.Latest?.Fraction,
            At: DateTimeOffset.UtcNow);
        entry.Latest = update;
        RaiseUpdated(update);

        try
        {
            entry.Cancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // Race: tool already returned and disposed the source while
            // the user's cancel landed. The call id stays marked as
            // user-cancelled, but nothing was cancelled here.
            return false;
        }
    }

    /// <summary>
    /// This stays answerable after the registration is disposed, because the mark lives apart from
    /// _tracked. It is cleared only by a later Track of the same id or by eviction.
    /// </summary>
    public bool WasCancelledByUser(string toolCallId)
        => !string.IsNullOrWhiteSpace(toolCallId) && _cancelledByUser.ContainsKey(toolCallId);

    public ToolProgressUpdate? TryGetLatest(string toolCallId)
    {
        if (string.IsNullOrWhiteSpace(toolCallId) || !_tracked.TryGetValue(toolCallId, out Entry? entry))
        {
            return null;
        }
        return entry.Latest;
    }

    private void RaiseUpdated(ToolProgressUpdate update)
    {
        try
        {
            // Invoking a multicast delegate stops at the first subscriber that throws, so later
            // subscribers miss that update.
            Updated?.Invoke(update);
        }
        catch
        {
            // Subscriber errors shouldn't crash the reporter tool.
        }
    }

    private void RememberCancellation(string toolCallId)
    {
        if (!_cancelledByUser.TryAdd(toolCallId, 0))
        {
            return;
        }
        _cancelledOrder.Enqueue(toolCallId);
        // The history is capped at 64 ids. Adding a 65th dequeues and unmarks the oldest one.
        while (_cancelledOrder.Count > MaxRememberedCancellations &&
            _cancelledOrder.TryDequeue(out string? oldest))
        {
            _cancelledByUser.TryRemove(oldest, out _);
        }
    }

    private sealed class Entry : IDisposable
    {
        private readonly TimeSpan _silenceBudget;

        public Entry(string toolName, CancellationTokenSource cancellation, TimeSpan silenceBudget)
        {
            ToolName = toolName;
            Cancellation = cancellation;
            _silenceBudget = silenceBudget;
        }

        public string ToolName { get; }
        public CancellationTokenSource Cancellation { get; }
        public ToolProgressUpdate? Latest { get; set; }

        /// <summary>
        /// Resets the wall-clock deadline on the cancellation source. CancellationTokenSource.CancelAfter
        /// replaces any prior deadline, so calling this on every progress report effectively turns the
        /// silence budget into an idle-since-last-progress budget — the tool gets a fresh full budget
        /// each time it reports, and only gets cancelled if it goes quiet for the whole budget.
        /// </summary>
        public void RestartSilenceWatchdog()
        {
            // A zero or negative budget turns the watchdog off. The guard also keeps a negative
            // value from reaching CancelAfter, which rejects negatives other than minus one
            // millisecond.
            if (_silenceBudget <= TimeSpan.Zero)
            {
                return;
            }
            try
            {
                Cancellation.CancelAfter(_silenceBudget);
            }
            catch (ObjectDisposedException)
            {
                // The cancellation source can be torn down between an
                // Entry's last progress and our watchdog reset (e.g. the
                // tool just returned). Best-effort.
            }
        }

        public void Dispose() { }
    }

    private sealed class Registration : IDisposable
    {
        private readonly InMemoryAgentToolProgressBroker _owner;
        private readonly string _toolCallId;
        private bool _disposed;

        public Registration(
            InMemoryAgentToolProgressBroker owner,
            string toolCallId)
        {
            _owner = owner;
            _toolCallId = toolCallId;
        }

        public void Dispose()
        {
            // Disposing twice is a no-op. Only the first call removes the tracked entry.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_owner._tracked.TryRemove(_toolCallId, out Entry? entry))
            {
                entry.Dispose();
            }
        }
    }
}
