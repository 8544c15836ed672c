using SydeTor.Agent.Continual;

namespace SydeTor.Vibes.Continual;

/// <summary>
/// Durable per-objective activity feed — chat activity, notes, tasks, denied actions,
/// checkpoints, model switches — exposed as a product port on top of
/// <see cref="IContinualObjectiveActivitySink"/>. Lives alongside the Continual
/// SQLite store but is not part of the reusable <c>SydeTor.Agent</c> contract.
/// </summary>
public interface IVibeContinualObjectiveActivityStore : IContinualObjectiveActivitySink
{
    Task<IReadOnlyList<ContinualObjectiveActivity>> ListActivityAsync(
        Guid objectiveId,
        CancellationToken ct = default);
}
