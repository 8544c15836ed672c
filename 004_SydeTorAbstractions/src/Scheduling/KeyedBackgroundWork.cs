/*
 * Runs at most one background task per key, each cancellable on its own or all together at
 * shutdown. TryStart registers a per-key cancellation source and a completion signal in the shared
 * dictionary under the lock, then runs the work on the thread pool. When the task ends, it removes
 * its own entry and signals completion. TryCancel and CancelAndWaitAsync look that entry up.
 * StopAsync cancels the shared shutdown source and waits for every completion registered at that
 * moment, and once stopping has begun no new work is accepted.
 */
using System.Collections.Generic;

namespace SydeTor.Abstractions.Scheduling;

/// <summary>Tracks independently cancellable work registered by key, preventing duplicate execution while the same key remains active.</summary>
/// <typeparam name="TKey">Immutable identity of the unit of work being tracked.</typeparam>
public sealed class KeyedBackgroundWork<TKey> : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<TKey, ActiveWork> _active = new();
    private readonly CancellationTokenSource _shutdown = new();
    private Action<TKey, Exception> _onError;
    private Task _stop;

    public KeyedBackgroundWork(Action<TKey, Exception> onError) => _onError = onError;

    public IReadOnlyCollection<TKey> ActiveKeys { get { lock (_gate) return _active.Keys.ToArray(); } }

    private sealed record ActiveWork(CancellationTokenSource Cancellation, TaskCompletionSource Completion);

    public bool TryStart(TKey key, Func<CancellationToken, Task> work, CancellationToken ct = default)
    {
        CancellationTokenSource keyCts;
        TaskCompletionSource completion;
        lock (_gate)
        {
            // Refuses rather than queues: a key that is still registered, a stop already begun, or
            // an already cancelled caller token each return false without running anything.
            if (_stop is not null || ct.IsCancellationRequested || _active.ContainsKey(key)) return false;
            keyCts = new(); completion = new(TaskCreationOptions.RunContinuationsAsynchronously); _active.Add(key, new(keyCts, completion));
            Task.Run(async () =>
            {
                // The work sees cancellation from the caller's token, from TryCancel on this key,
                // or from shutdown, whichever comes first.
                var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct, keyCts.Token, _shutdown.Token);
                try { await work(lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                catch (Exception ex) { try { _onError(key, ex); } catch { } }
                finally
                {
                    lifetime.Dispose();
                    // Removal and the completion signal happen together under the lock, so a
                    // waiter released by the signal finds the key free and a new TryStart on it
                    // can succeed.
                    lock (_gate) { if (_active.TryGetValue(key, out var active) && ReferenceEquals(active.Completion, completion)) _active.Remove(key); completion.TrySetResult(); }
                    keyCts.Dispose();
                }
            });
            return true;
        }
    }

    public bool TryCancel(TKey key)
    {
        ActiveWork active;
        lock (_gate) { if (!_active.TryGetValue(key, out active)) return false; }
        // The task may have finished and disposed its source since the lookup; the call then still
        // reports true.
        try { active.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        return true;
    }

    public async Task<bool> CancelAndWaitAsync(TKey key, CancellationToken ct = default)
    {
        ActiveWork active;
        lock (_gate) { if (!_active.TryGetValue(key, out active)) return false; }
        try { active.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        // Cancelling ct only ends this wait; the work itself keeps winding down after its own
        // cancellation.
        await active.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
        return true;
    }

    public Task StopAsync()
    {
        Task[] active;
        lock (_gate)
        {
            if (_stop is not null) return _stop;
            active = _active.Values.Select(static value => value.Completion.Task).ToArray();
            return _stop = Task.Run(async () =>
            {
                try { await _shutdown.CancelAsync().ConfigureAwait(false); }
                finally { await Task.WhenAll(active).ConfigureAwait(false); _shutdown.Dispose(); }
            });
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
