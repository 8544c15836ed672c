#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Holds the snapshot of what the user is currently looking at, if anything.
/// </summary>
public interface ICurrentViewContext
{
    /// <summary>Gets the active snapshot; null when none.</summary>
    CurrentViewSnapshot? Current { get; }

    /// <summary>Raised when the active snapshot changes.</summary>
    event Action<CurrentViewSnapshot>? Changed;

    /// <summary>Replaces the active snapshot.</summary>
    void Set(CurrentViewSnapshot snapshot);

    /// <summary>Clears the active snapshot.</summary>
    void Clear();

    /// <summary>Clears the active snapshot only if it is <paramref name="expected"/>.</summary>
    bool ClearIf(CurrentViewSnapshot expected);
}
