using SydeTor.Abstractions.Scheduling;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Exclusive keyed background work.  Only one computation can start and remain in flight for a key.
/// </summary>
public sealed class KeyedBackgroundWork<TKey> : IAsyncDisposable
    where TKey : notnull
{
    /// <summary>
    /// Delegates everything to the scheduling library's type of the same name; this wrapper only
    /// re-exposes it in this namespace.
    /// </summary>
    private readonly global::SydeTor.Abstractions.Scheduling.KeyedBackgroundWork<TKey> _work;

    /// <summary>
    /// The error callback may be null.
    /// </summary>
    public KeyedBackgroundWork(Action<TKey, Exception>? onError)
    {
        _work = new global::SydeTor.Abstractions.Scheduling.KeyedBackgroundWork<TKey>(onError);
    }

    public IReadOnlyCollection<TKey> ActiveKeys => _work.ActiveKeys;

    public bool TryStart(
        TKey key,
        Func<CancellationToken, Task> work,
        CancellationToken ct = default)
        => _work.TryStart(key, work, ct);

    public Task StopAsync()
        => _work.StopAsync();

    public ValueTask DisposeAsync()
        => _work.DisposeAsync();
}
