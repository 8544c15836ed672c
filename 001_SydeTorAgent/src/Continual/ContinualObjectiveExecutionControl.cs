/*
 * Keeps one cancellation source per running objective id so other callers can cancel that run. A
 * runner registers before working and releases afterwards.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Continual;

public sealed class ContinualObjectiveLeaseLostException : InvalidOperationException
{
    public ContinualObjectiveLeaseLostException(Guid objectiveId)
        : base($"The execution lease for continual objective '{objectiveId}' was lost.")
    {
        ObjectiveId = objectiveId;
    }

    public Guid ObjectiveId { get; }
}

internal sealed class ContinualObjectiveExecutionControl : IContinualObjectiveExecutionControl
{
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _active = new();

    /// <summary>
    /// Returns false if the id is already registered, so only one run per id holds the slot.
    /// </summary>
    public bool TryRegister(Guid objectiveId, CancellationTokenSource cancellation) =>
        _active.TryAdd(objectiveId, cancellation);

    public bool Cancel(Guid objectiveId)
    {
        if (!_active.TryGetValue(objectiveId, out var cancellation))
            return false;

        try
        {
            cancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // A source its owner already disposed counts as not cancelled.
            return false;
        }
    }

    public void Release(Guid objectiveId, CancellationTokenSource cancellation)
    {
        // Removing only the exact pair keeps a late release from evicting a newer registration for
        // the same id.
        _active.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(
            objectiveId, cancellation));
    }
}
