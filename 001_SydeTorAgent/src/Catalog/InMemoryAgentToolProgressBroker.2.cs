/*
 * Keeps one entry per tracked tool-call id in a concurrent dictionary; Track creates it and
 * disposing the returned registration removes it. Report and ReportCurrent look up that entry,
 * store a trimmed and clamped update as its latest, restart the silence watchdog and raise
 * Updated, and reports for untracked ids are dropped. The watchdog calls CancelAfter on the
 * caller's token source, so a call that stays silent longer than its budget is cancelled, and each
 * report pushes that deadline out again. Cancel remembers the id in a bounded set of user
 * cancellations, publishes a stopping update, then cancels the source.
 */
using System.Collections.Concurrent;
#pragma warning restore SA1200

namespace SydeTor.Agent.Catalog;

/// <summary>
/// In-memory broker backing live tool narration and user-initiated cancellation.
/// </summary>
public sealed class InMemoryAgentToolProgressBroker : IAgentToolProgressBroker
{
    /// <summary>Soft cap on remembered user cancellations (FIFO trimmed) to stay alloc-bounded.</summary>
    private const int MaxRememberedCancellations = 64;

    /// <summary>
    /// Keyed ordinally by tool-call id; Track overwrites any existing entry with the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _tracked = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds user cancellations in arrival order, used only to trim the oldest from
    /// _cancelledByUser once more than 64 are remembered.
    /// </summary>
    private readonly ConcurrentQueue<string> _cancelledOrder = new();
    /// <summary>
    /// Used as a set, the byte value is unused. It is not cleared when tracking ends, so
    /// WasCancelledByUser still answers after the registration is disposed, until the id is
    /// trimmed.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _cancelledByUser = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public event Action<ToolProgressUpdate>? Updated;

    /// <inheritdoc />
    public void Report(string toolCallId, string status, double? fraction = null)
    {
        // Blank ids or statuses are ignored rather than thrown, since reports arrive from tool
        // code mid-run.
        if (string.IsNullOrWhiteSpace(toolCallId) || string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        if (!_tracked.TryGetValue(toolCallId, out var entry))
        {
            return; // tool not running right now — drop quietly
        }

        // The fraction is clamped into the range 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0; null
        // stays null.
        var update = new ToolProgressUpdate(
            toolCallId,
            entry.ToolName,
            status.Trim(),
            fraction.HasValue ? Math.Clamp(fraction.Value, 0, 1) : null,
            DateTimeOffset.UtcNow);

        entry.Latest = update;
        // Each accepted report restarts the silence deadline at the full budget.
        entry.RestartSilenceWatchdog();
        RaiseUpdated(update);
    }

    /// <inheritdoc />
    public void ReportCurrent(string status, double? fraction = null)
    {
        // The id is async-local, so a call is found only when the runner set it in the current
        // async flow.
        var currentId = ToolProgressContext.CurrentToolCallId;
        if (currentId is not null)
        {
            Report(currentId, status, fraction);
        }
    }

    /// <inheritdoc />
    public IDisposable Track(
        string toolCallId,
        string toolName,
        CancellationTokenSource cancellation,
        TimeSpan silenceBudget)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toolCallId);
        ArgumentNullException.ThrowIfNull(cancellation);

        // The watchdog is armed at once, so a call must report within its budget even before its
        // first update; a zero or negative budget disables it.
        var entry = new Entry(toolName ?? string.Empty, cancellation, silenceBudget);
        _tracked[toolCallId] = entry;
        entry.RestartSilenceWatchdog();
        return new Registration(this, toolCallId);
    }

    /// <inheritdoc />
    public bool Cancel(string toolCallId)
    {
        if (string.IsNullOrWhiteSpace(toolCallId) || !_tracked.TryGetValue(toolCallId, out var entry))
        {
            return false;
        }

        // Recorded before the token fires, so WasCancelledByUser is already true when the tool
        // observes the cancellation.
        RememberCancellation(toolCallId);

        // Keeps the last known fraction so a progress display does not reset when the stopping
        // message replaces it.
        var stopping = new ToolProgressUpdate(
            toolCallId,
            entry.ToolName,
            "Stopping — cancelled by you…",
            entry.Latest?.Fraction,
            DateTimeOffset.UtcNow);
        entry.Latest = stopping;
        RaiseUpdated(stopping);

        try
        {
            entry.Cancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // The source was already disposed, so nothing was cancelled, though the id is still
            // remembered and the stopping update already raised.
            return false;
        }
    }

    /// <inheritdoc />
    public bool WasCancelledByUser(string toolCallId)
        => !string.IsNullOrWhiteSpace(toolCallId) && _cancelledByUser.ContainsKey(toolCallId);

    /// <inheritdoc />
    public ToolProgressUpdate? TryGetLatest(string toolCallId)
        => string.IsNullOrWhiteSpace(toolCallId) || !_tracked.TryGetValue(toolCallId, out var entry)
            ? null
            : entry.Latest;

    private void RaiseUpdated(ToolProgressUpdate update)
    {
        try
        {
            Updated?.Invoke(update);
        }
        catch
        {
            // Progress fan-out must never throw into tool execution or the cancellation path.
        }
    }

    private void RememberCancellation(string toolCallId)
    {
        // A failed TryAdd means the id is already remembered, so it is not queued twice and the
        // queue count matches the set.
        if (!_cancelledByUser.TryAdd(toolCallId, 0))
        {
            return;
        }

        _cancelledOrder.Enqueue(toolCallId);
        // On the 65th distinct cancellation the queue holds 65 ids, so the oldest is dequeued and
        // forgotten, leaving 64.
        while (_cancelledOrder.Count > MaxRememberedCancellations && _cancelledOrder.TryDequeue(out var oldest))
        {
            _cancelledByUser.TryRemove(oldest, out _);
        }
    }

    /// <summary>Latest-status record for one in-flight tool call.</summary>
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

        public void RestartSilenceWatchdog()
        {
            if (_silenceBudget <= TimeSpan.Zero)
            {
                return;
            }

            try
            {
                // CancelAfter replaces any earlier timer on the same source, which is why each
                // report restarts the deadline instead of adding another.
                Cancellation.CancelAfter(_silenceBudget);
            }
            catch (ObjectDisposedException)
            {
                // Tracking scope disposed concurrently with a late progress report.
            }
        }

        // The entry only references the CancellationTokenSource, so nothing to release here.
        public void Dispose()
        {
        }
    }

    /// <summary>Disposal token that removes a call's tracking entry.</summary>
    private sealed class Registration : IDisposable
    {
        private readonly InMemoryAgentToolProgressBroker _owner;
        private readonly string _toolCallId;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool _disposed;

        public Registration(InMemoryAgentToolProgressBroker owner, string toolCallId)
        {
            _owner = owner;
            _toolCallId = toolCallId;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Removes the entry by id only; the token source stays with the caller and is not
            // disposed here.
            if (_owner._tracked.TryRemove(_toolCallId, out var entry))
            {
                entry.Dispose();
            }
        }
    }
}
