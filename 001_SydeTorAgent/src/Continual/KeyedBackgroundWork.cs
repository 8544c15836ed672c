namespace SydeTor.Agent.Continual;

/// <summary>
/// Per-key background work, at most one in flight per key, drained on stop —
/// the shape pending-input re-entry wants. A thin forwarding facade over
/// <see cref="SydeTor.Abstractions.Scheduling.KeyedBackgroundWork{TKey}"/>.
/// </summary>
/// <typeparam name="TKey">The key (a session scope).</typeparam>
public sealed class KeyedBackgroundWork<TKey> : System.IAsyncDisposable
{
    /// <summary>
    /// Every member forwards to this inner instance, so the one-in-flight-per-key rule and the
    /// draining on stop come from it, not from this wrapper.
    /// </summary>
    private readonly SydeTor.Abstractions.Scheduling.KeyedBackgroundWork<TKey> _work;

    /// <param name="onError">Invoked when a unit fails.</param>
    public KeyedBackgroundWork(System.Action<TKey, System.Exception> onError)
    {
        // The error callback is handed over unchanged; this wrapper adds no failure handling of
        // its own.
        _work = new SydeTor.Abstractions.Scheduling.KeyedBackgroundWork<TKey>(onError);
    }

    /// <summary>Keys with work in flight.</summary>
    public System.Collections.Generic.IReadOnlyCollection<TKey> ActiveKeys => _work.ActiveKeys;

    /// <summary>Starts the work if the key has none in flight.</summary>
    public bool TryStart(TKey key, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> work, System.Threading.CancellationToken ct = default) =>
        _work.TryStart(key, work, ct);

    /// <summary>Cancels and waits for every in-flight unit.</summary>
    public System.Threading.Tasks.Task StopAsync() => _work.StopAsync();

    /// <inheritdoc />
    public System.Threading.Tasks.ValueTask DisposeAsync() => _work.DisposeAsync();
}
