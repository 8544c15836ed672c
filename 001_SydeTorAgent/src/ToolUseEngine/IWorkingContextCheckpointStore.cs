namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Durable, mutation-fenced working-context state for one turn.</summary>
public interface IWorkingContextCheckpointStore
{
    Task<WorkingContextLoadResult> LoadAsync(
        WorkingContextIdentity identity, CancellationToken ct = default);
    /// <summary>
    /// A save succeeds only if the stored generation equals expectedGeneration. A false result
    /// means another writer saved first.
    /// </summary>
    Task<bool> TrySaveAsync(WorkingContextCheckpoint checkpoint,
        long expectedGeneration, CancellationToken ct = default);
    Task DeleteAsync(
        WorkingContextIdentity identity, CancellationToken ct = default);
}
