/*
 * Tracks two allowances for one decision assessment: active time, enforced by cancelling a linked
 * token, and total time spent waiting for local GPU admission. Begin stores the budget in an
 * async-local slot so that awaited code in the same flow finds it through Current. EnterOperation
 * counts concrete work, and AcquireLocalAsync pauses the active clock while queued, then charges
 * the wait against the admission allowance. Once two operations overlap, the active clock never
 * pauses again. Dispose cancels the token and clears the ambient slot when it still holds this
 * budget.
 */
using System.Diagnostics;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Decisions;

/// <summary>Budgets active decision time and local admission waits, pausing the clock while queued for local GPU work.</summary>
public sealed class DecisionExecutionBudget : IDisposable
{
    /// <summary>
    /// Async-local, so the value that Begin sets flows into every task and await that starts
    /// afterwards from the same flow, and Begin can detect an assessment already in progress.
    /// </summary>
    private static readonly AsyncLocal<DecisionExecutionBudget?> Ambient = new();

    /// <summary>Default local admission wait when no tighter bound is supplied.</summary>
    public static readonly TimeSpan DefaultAdmissionTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Guards every mutable field below; all clock and counter changes happen under it.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource active;
    private readonly CancellationToken token;
    /// <summary>
    /// Active time left as of the last pause; while the clock runs, time used since then is
    /// measured from activeStarted.
    /// </summary>
    private TimeSpan activeRemaining;
    /// <summary>
    /// Shrinks by each admission wait and may go negative, which makes the next AcquireLocalAsync
    /// throw immediately.
    /// </summary>
    private TimeSpan admissionRemaining;
    private long activeStarted;
    private bool clockRunning = true;
    private bool admitting;
    private bool parallelObserved;
    private bool disposed;
    private int operations;

    /// <summary>The ambient budget for this asynchronous decision assessment.</summary>
    public static DecisionExecutionBudget? Current => Ambient.Value;

    /// <summary>Combined caller and local-assessment cancellation.</summary>
    public CancellationToken Token => token;

    private DecisionExecutionBudget(
        TimeSpan activeTimeout,
        TimeSpan admissionTimeout,
        CancellationToken ct)
    {
        activeRemaining = activeTimeout;
        admissionRemaining = admissionTimeout;
        // Linked to the caller's token, so either caller cancellation or the active deadline
        // cancels Token.
        active = CancellationTokenSource.CreateLinkedTokenSource(ct);
        token = active.Token;
        activeStarted = Stopwatch.GetTimestamp();
        active.CancelAfter(activeTimeout);
    }

    /// <summary>Starts an assessment whose sequential active work and local admissions share one deadline.</summary>
    public static DecisionExecutionBudget Begin(
        TimeSpan activeTimeout,
        CancellationToken ct = default,
        TimeSpan? admissionTimeout = null)
    {
        if (Current is not null)
            throw new InvalidOperationException("A decision assessment already owns this execution budget.");
        // A null admissionTimeout compares as false here, so only an explicit non-positive value
        // is rejected; null later takes the default.
        if (activeTimeout <= TimeSpan.Zero || admissionTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException("activeTimeout");
        // Assigning Ambient inside this synchronous method changes the caller's own context, so
        // Current is visible after Begin returns.
        return Ambient.Value = new DecisionExecutionBudget(
            activeTimeout,
            admissionTimeout ?? DefaultAdmissionTimeout,
            ct);
    }

    /// <summary>Counts concrete work after a compound provider's own gate. Overlap disables the sequential clock.</summary>
    public IDisposable EnterOperation()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Token.ThrowIfCancellationRequested();
            // A second concurrent operation marks the budget parallel for good and restarts the
            // clock if an admission had paused it, since the other operation keeps working while
            // one waits.
            if (++operations > 1) { parallelObserved = true; ResumeClock(); }
        }
        // The release only decrements; parallelObserved stays set, so later admissions keep the
        // clock running.
        return new Release(() => { lock (gate) operations--; });
    }

    /// <summary>Waits for the delegated GPU lease with clocks paused, enforcing one total local admission allowance.</summary>
    public async Task<IDisposable> AcquireLocalAsync(
        ILocalLlmRuntimeManager runtime,
        LocalLlmRuntimeRequest request,
        CancellationToken ct)
    {
        TimeSpan remaining;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ct.ThrowIfCancellationRequested();
            Token.ThrowIfCancellationRequested();
            if (admitting)
                throw new InvalidOperationException("Concurrent decision admissions require separate assessments.");
            if (admissionRemaining <= TimeSpan.Zero)
                throw new LocalLlmRuntimeBusyException("The decision's local admission budget expired.");
            remaining = admissionRemaining;
            // Pauses only for a lone operation; with zero operations, or after overlap, queue time
            // still counts as active time.
            if (operations == 1 && !parallelObserved) PauseClock();
            Token.ThrowIfCancellationRequested();
            admitting = true;
        }
        var started = Stopwatch.GetTimestamp();
        // Bounds this wait by the admission allowance left, e.g. the 120 s default minus an
        // earlier 50 s wait gives 70 s.
        using var queueTimeout = new CancellationTokenSource(remaining);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, Token, queueTimeout.Token);
        try
        {
            var admissionRequest = request with { AdmissionTimeout = remaining };
            var admissionToken = linked.Token;
            // An async method runs synchronously on its caller's thread until it first awaits.
            // Scheduling the blocking gate to a worker preserves cancellation and
            // at-most-once lease ownership; a late worker result is disposed.
            var acquisition = Task.Run(() => runtime.AcquireAsync(admissionRequest, admissionToken), CancellationToken.None);
            IDisposable lease;
            try
            {
                // WaitAsync abandons the wait on cancellation, but the acquisition keeps running;
                // any lease it later produces is disposed by ReleaseLateLeaseAsync so that none is
                // left without an owner.
                lease = await acquisition.WaitAsync(linked.Token).ConfigureAwait(false);
            }
            catch
            {
                _ = ReleaseLateLeaseAsync(acquisition);
                throw;
            }
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                // A lease that arrives at or past the limit is still rejected and disposed, so the
                // allowance is a hard bound.
                if (Stopwatch.GetElapsedTime(started) >= remaining)
                    throw new LocalLlmRuntimeBusyException("The decision's local admission budget expired.");
                return lease;
            }
            catch { lease.Dispose(); throw; }
        }
        catch (OperationCanceledException) when (queueTimeout.IsCancellationRequested
            && !ct.IsCancellationRequested && !Token.IsCancellationRequested)
        {
            throw new LocalLlmRuntimeBusyException("The decision's local admission budget expired.");
        }
        finally
        {
            lock (gate)
            {
                // Charges the full wait, on success or failure, then resumes the clock; e.g. with
                // a 30 s active timeout, a pause after 10 s leaves 20 s, and after a 50 s wait the
                // timer rearms for 20 s.
                admissionRemaining -= Stopwatch.GetElapsedTime(started);
                admitting = false;
                if (!disposed) ResumeClock();
            }
        }
    }

    private static async Task ReleaseLateLeaseAsync(Task<IDisposable> acquisition)
    {
        // Failures of a late acquisition are swallowed because no caller awaits this task.
        try { (await acquisition.ConfigureAwait(false)).Dispose(); }
        catch (Exception) { }
    }

    private void PauseClock()
    {
        if (!clockRunning) return;
        // Disarms the pending timer before measuring, so it cannot fire while queued.
        active.CancelAfter(Timeout.InfiniteTimeSpan);
        activeRemaining -= Stopwatch.GetElapsedTime(activeStarted);
        clockRunning = false;
        if (activeRemaining <= TimeSpan.Zero) active.Cancel();
    }

    private void ResumeClock()
    {
        // Never rearms after cancellation, so a cancelled budget stays cancelled.
        if (clockRunning || active.IsCancellationRequested) return;
        clockRunning = true;
        activeStarted = Stopwatch.GetTimestamp();
        if (activeRemaining <= TimeSpan.Zero) active.Cancel(); else active.CancelAfter(activeRemaining);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            active.Cancel();
            active.Dispose();
        }
        // Clears the slot only when it still points at this budget.
        if (ReferenceEquals(Current, this)) Ambient.Value = null;
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? remaining = release;
        /// <summary>
        /// Exchange makes disposal at-most-once, so disposing twice decrements operations only
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref remaining, null)?.Invoke();
    }
}
