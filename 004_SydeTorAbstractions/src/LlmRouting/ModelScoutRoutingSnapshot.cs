namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// One immutable, versioned candidate set published for routing.
/// </summary>
public sealed record ModelScoutRoutingSnapshot(
    string SnapshotKey,
    long Version,
    long ReadinessVersion,
    DateTime PublishedAtUtc,
    IReadOnlyList<ModelScoutCandidate> Candidates,
    string Source);
