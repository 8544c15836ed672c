/*
 * Cancels a long operation when its completed-work checkpoints stop arriving within a timeout,
 * while passing ordinary progress straight through to an optional inner sink. The detector's token
 * links the caller's token with a timer-driven stall source that starts counting at construction.
 * Each ReportCompletedWork restarts that timer. The extension method lets code holding only an
 * IProgress reach the checkpoint path when the sink supports it. Detectors can nest, because
 * checkpoints are forwarded to an inner sink implementing the same interface.
 */
namespace SydeTor.Abstractions.Scheduling;

/// <summary>
/// Separates progress reported by a framework's whole-operation pipeline from work that has
/// actually completed, then cancels cooperatively when completed work stops advancing.
/// </summary>
public interface ICompletedWorkProgress
{
    /// <summary>Records one completed unit without broadcasting that unit to ordinary UI progress.</summary>
    void ReportCompletedWork(string checkpoint);
}

/// <summary>Best-effort helpers for code that are not the detector's owner.</summary>
public static class CompletedWorkProgressExtensions
{
    /// <summary>Reports completed work when the sink participates in stall detection; otherwise does nothing.</summary>
    public static void ReportCompletedWork<T>(this IProgress<T>? progress, string checkpoint)
    {
        // A plain IProgress sink ignores the checkpoint, so callers can report unconditionally.
        if (progress is ICompletedWorkProgress completed) completed.ReportCompletedWork(checkpoint);
    }
}

/// <summary>Forwards ordinary progress while independently observing new completed-work checkpoints.</summary>
public sealed class StallDetectingProgress<T> : IProgress<T>, ICompletedWorkProgress, IDisposable
{
    // The caller's cancellation token is not owned here; only the stall and linked sources are
    // disposed with the detector.
    private readonly TimeSpan _stallTimeout;
    private readonly IProgress<T>? _inner;
    private readonly CancellationTokenSource _stall;
    private readonly CancellationTokenSource _linked;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary><paramref name="stallTimeout"/> is the maximum idle time between completed-work checkpoints.</summary>
    public StallDetectingProgress(TimeSpan stallTimeout, CancellationToken cancellationToken,
        IProgress<T>? inner = null, TimeProvider? timeProvider = null)
    {
        if (stallTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(stallTimeout));
        _stallTimeout = stallTimeout;
        _inner = inner;
        // This constructor arms the timer immediately, so the first checkpoint must also arrive
        // within stallTimeout of construction.
        _stall = new(stallTimeout, timeProvider ?? TimeProvider.System);
        _linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stall.Token);
    }

    public CancellationToken Token => _linked.Token;
    public bool IsStalled => _stall.IsCancellationRequested;
    public long CompletedWorkCount { get; private set; }
    public string? LastCheckpoint { get; private set; }

    /// <remarks>Ordinary progress, such as per-entry bytes, deliberately does not reset the stall clock.</remarks>
    public void Report(T value) => _inner?.Report(value);

    /// <remarks>
    /// Restarts the stall clock and forwards the checkpoint to an inner sink that also tracks
    /// completed work. Ignored once the detector is disposed or its token is cancelled.
    /// </remarks>
    public void ReportCompletedWork(string checkpoint)
    {
        lock (_gate)
        {
            // A stall cannot be undone: once the linked token is cancelled, later checkpoints
            // neither count nor rearm the timer.
            if (_disposed || _linked.IsCancellationRequested) return;
            // CancelAfter replaces the pending deadline, moving it to stallTimeout from now.
            CompletedWorkCount++; LastCheckpoint = checkpoint; _stall.CancelAfter(_stallTimeout);
        }
        // Forwarded outside the lock, so the inner sink's code never runs while this detector's
        // lock is held.
        CompletedWorkProgressExtensions.ReportCompletedWork(_inner, checkpoint);
    }

    public void Dispose()
    {
        // Progress reports may arrive on a background thread. Holding the detector's lock while
        // disposing linked state prevents that callback from using a disposed token source.
        lock (_gate) { if (_disposed) return; _disposed = true; _linked.Dispose(); _stall.Dispose(); }
    }
}
