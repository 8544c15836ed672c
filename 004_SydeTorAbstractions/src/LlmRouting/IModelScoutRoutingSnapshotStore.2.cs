namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Caller-scoped latest eligible scout evidence. /scout publishes the same
/// validated rows the UI displays; the hot router snapshot is memory-only and
/// cannot let concurrent conversations observe each other's explicit selection.
/// </summary>
public interface IModelScoutRoutingSnapshotStore
{
    /// <summary>
    /// Store-wide version, separate from the readiness version each published snapshot carries.
    /// </summary>
    long Version { get; }

    /// <summary>
    /// Optional age and readiness-version bounds let a caller refuse snapshots built on stale
    /// evidence.
    /// </summary>
    ModelScoutRoutingSnapshot TryGetCurrent(
        string? snapshotKey,
        TimeSpan? maxAge = null,
        long? requiredReadinessVersion = null);

    /// <summary>
    /// The readiness version defaults to 0 unless the publisher passes the one its candidates were
    /// validated against.
    /// </summary>
    ModelScoutRoutingSnapshot Publish(
        string? snapshotKey,
        IReadOnlyList<ModelScoutCandidate> candidates,
        long readinessVersion = 0,
        string source = "refresh");

    void Invalidate(string? snapshotKey = null);
}
