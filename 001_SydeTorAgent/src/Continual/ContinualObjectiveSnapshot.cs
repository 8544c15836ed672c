/*
 * Holds one immutable snapshot of a continual objective's state. Callers set values through
 * init-only properties and would derive changed copies with a with-expression.
 * UnnecessaryConfirmationCount is the only computed member: it is recalculated on every read from
 * Receipts.
 */
using System.Diagnostics.CodeAnalysis;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Record equality compares every property, but the list properties compare by reference, so two
/// snapshots holding different list instances with equal contents are not equal.
/// </summary>
public sealed record ContinualObjectiveSnapshot
{
    public ContinualVerificationCandidate? VerificationCandidate { get; init; }
    public bool CompletionVerificationPending { get; init; }
    public required Guid Id { get; init; }
    public required string Surface { get; init; }
    public required string PartitionKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public required string ConversationId { get; init; }
    public required string ExecutorKey { get; init; }
    public string? ExecutorPayloadJson { get; init; }
    public MissionDefinition? Mission { get; init; }
    public MissionJoinWait? JoinWait { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null when an initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<MissionSteeringReceipt> SteeringHistory { get; init; }
        = Array.Empty<MissionSteeringReceipt>();
    /// <summary>
    /// Not stored: each read passes the current Receipts to MissionInterruptionPolicy, so a copy
    /// given new Receipts reports a new count.
    /// </summary>
    public int UnnecessaryConfirmationCount =>
        MissionInterruptionPolicy.UnnecessaryConfirmationCount(Receipts);
    public MissionCheckpoint? Checkpoint { get; init; }
    public MissionTargetClarification? TargetClarification { get; init; }
    public MissionExternalDependency? ExternalDependency { get; init; }
    public MissionConstraintConflict? ConstraintConflict { get; init; }
    public MissionIntegrationConflict? IntegrationConflict { get; init; }
    public Guid? PausedByParentId { get; init; }
    public Guid? InitialTurnId { get; init; }
    public Guid? LatestTurnId { get; init; }
    public required string ObjectiveText { get; init; }
    public required string ObjectiveSummary { get; init; }
    public required ContinualObjectiveAuthority Authority { get; init; }
    public ContinualObjectiveStatus Status { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset LastProgressAtUtc { get; init; }
    public DateTimeOffset? NextAttemptAtUtc { get; init; }
    /// <summary>
    /// Defaults to 1, not 0, when no value is supplied.
    /// </summary>
    public int AttemptCount { get; init; } = 1;
    public int ConsecutiveNoProgress { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public string? CurrentToolName { get; init; }
    public bool HasPossibleSideEffects { get; init; }
    /// <summary>
    /// Defaults to an empty array when unset; it is also the input to UnnecessaryConfirmationCount.
    /// </summary>
    public IReadOnlyList<ContinualToolReceipt> Receipts { get; init; } = Array.Empty<ContinualToolReceipt>();
    public IReadOnlyList<MissionVerificationRun> VerificationHistory { get; init; }
        = Array.Empty<MissionVerificationRun>();
    public bool VerificationCandidatePending { get; init; }
    public string? LastOutput { get; init; }
    public string? LastFailure { get; init; }
    public string? LastOutputFingerprint { get; init; }
    public string? ContinuationFeedback { get; init; }
    public long LastEventSequence { get; init; }
    public long Version { get; init; }
    public string? LeaseOwner { get; init; }
    public string? LeaseToken { get; init; }
    public DateTimeOffset? LeaseExpiresAtUtc { get; init; }
}
