/*
 * Keeps one cancellation source per running objective so other callers can cancel it by id. A
 * runner registers before its work and releases afterwards.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Continual;

public sealed class ContinualObjectiveLeaseLostException(Guid objectiveId)
    : InvalidOperationException($"The execution lease for continual objective '{objectiveId}' was lost.")
{
    public Guid ObjectiveId { get; } = objectiveId;
}

public sealed class ContinualObjectiveExecutionControl : IContinualObjectiveExecutionControl
{
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _active = new();

    public bool TryRegister(Guid objectiveId, CancellationTokenSource cancellation)
    {
        // Returns false when the id already has a source, refusing a second concurrent run.
        return _active.TryAdd(objectiveId, cancellation);
    }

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
            // A source disposed before release reports false, as though nothing was cancelled.
            return false;
        }
    }

    public void Release(Guid objectiveId, CancellationTokenSource cancellation)
    {
        // Removes only when the stored source is this one, so a stale release leaves a newer
        // registration intact.
        _active.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(objectiveId, cancellation));
    }
}
