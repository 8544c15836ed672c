using System;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Tracks UI state that LLM should see in context. Navigation, scroll, and read
/// state snapshots live here (distinct from explicit domain mutations such as
/// todo toggles, which own their own invalidation paths).
/// </summary>
public interface ICurrentViewContext
{
    CurrentViewSnapshot? Current { get; }
    event Action<CurrentViewSnapshot>? Changed;
    void Set(CurrentViewSnapshot snapshot);
    void Clear();
    /// <summary>
    /// Clears only while the expected snapshot is still current, so a stale clear cannot remove a
    /// newer view.
    /// </summary>
    bool ClearIf(CurrentViewSnapshot expected);
}
