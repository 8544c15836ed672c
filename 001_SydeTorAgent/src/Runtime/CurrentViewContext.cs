namespace SydeTor.Agent.Runtime;

/// <summary>
/// Process-wide holder of the snapshot the user is looking at.
/// </summary>
public sealed class CurrentViewContext : ICurrentViewContext
{
    private CurrentViewSnapshot? _current;

    public CurrentViewSnapshot? Current => Volatile.Read(ref _current);

    public event Action<CurrentViewSnapshot>? Changed;

    public void Set(CurrentViewSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Volatile.Write(ref _current, snapshot);
        Changed?.Invoke(snapshot);
    }

    public void Clear() => Volatile.Write(ref _current, null);

    /// <summary>
    /// Compares by reference, so a clear for a view that was already replaced leaves the newer one.
    /// </summary>
    public bool ClearIf(CurrentViewSnapshot expected) =>
        expected is not null && ReferenceEquals(Interlocked.CompareExchange(ref _current, null, expected), expected);
}
