/*
 * Publish stores candidates under a key and returns the snapshot; TryGetCurrent may return null,
 * and its optional maxAge and requiredReadinessVersion let a reader narrow which snapshots it
 * accepts.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface IModelScoutRoutingSnapshotStore
{
    long Version { get; }
    ModelScoutRoutingSnapshot? TryGetCurrent(
        string snapshotKey,
        TimeSpan? maxAge = null,
        long? requiredReadinessVersion = null);

    ModelScoutRoutingSnapshot Publish(
        string snapshotKey,
        IReadOnlyList<ModelScoutCandidate> candidates,
        long readinessVersion = 0,
        string source = "refresh");

    void Invalidate(string? snapshotKey = null);
}
