/*
 * Immutable records for mission verification: a run ties an objective attempt to digests and
 * per-criterion outcomes, while receipt evidence holds a digest with its source and retention
 * details.
 */
namespace SydeTor.Agent.Continual;

public sealed record CriterionEvaluation(string CriterionId, CriterionOutcome Outcome, string Reason, IReadOnlyList<string> EvidenceReferences);

public sealed record MissionVerificationRun(Guid ObjectiveId, int Attempt, int ConstraintVersion, string CriteriaDigest, string EvidenceDigest, string OutputDigest, DateTimeOffset AtUtc, IReadOnlyList<CriterionEvaluation> Criteria);

/// <summary>
/// RepositoryRevision and ArchiveReference default to null, so callers may omit them.
/// </summary>
public sealed record MissionReceiptEvidence(
    string Digest,
    string Source,
    DateTimeOffset ObservedAtUtc,
    string AccessPartition,
    string Retention,
    string? RepositoryRevision = null,
    string? ArchiveReference = null);
