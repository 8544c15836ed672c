/*
 * Defines the mission store contract, which extends the continual objective store with operations
 * to bind turns, reconcile tool receipts, checkpoint, apply control commands, list missions and
 * read mission events. The first seven members have no body and every store must implement them.
 * Every later member has a default body that reports failure (false, null, an empty list or a
 * failure result). One exception is security workspace preparation, which throws instead. A store
 * that does not override a capability therefore rejects the request rather than performing it, and
 * callers must read false or null as "not applied". Writes carry either a lease token or an
 * expected version or revision for the implementation to check against current state.
 */
namespace SydeTor.Agent.Continual;

public interface IMissionStore : IContinualObjectiveStore
{
    Task<bool> BindTurnAsync(Guid id, string leaseToken, Guid turnId, string provider, string model, CancellationToken ct = default);
    Task<bool> ReconcileReceiptAsync(Guid id, string leaseToken, ContinualToolReceipt receipt, CancellationToken ct = default);
    Task ReleaseExecutionAsync(Guid id, string leaseToken, CancellationToken ct = default);
    Task<IReadOnlyList<ContinualObjectiveSnapshot>> ListAsync(string partitionKey, int take = 50, CancellationToken ct = default);
    Task<bool> ControlAsync(Guid id, long version, MissionControl control, string reason, DateTimeOffset now, CancellationToken ct = default);
    Task<bool> CheckpointAsync(Guid id, string leaseToken, MissionCheckpoint checkpoint, DateTimeOffset now, CancellationToken ct = default);
    Task<IReadOnlyList<MissionEvent>> EventsAsync(Guid id, long afterVersion = -1, int take = 100, CancellationToken ct = default);
    /// <summary>
    /// The default returns false, so a store without outcome inspection support reports that
    /// nothing was bound.
    /// </summary>
    public Task<bool> BindOutcomeInspectionAsync(Guid id, string partition, long expectedVersion,
        MissionOutcomeInspection inspection, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> UpdateDeadlineAsync(Guid id, string partition, long expectedVersion,
        DateTimeOffset? deadlineUtc, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> AssignBudgetReferenceAsync(Guid id, string partition, long expectedVersion,
        string budgetReference, CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// The default returns null, which means no security lease was granted, instead of raising an
    /// error.
    /// </summary>
    public Task<ContinualObjectiveLease?> TryClaimSecurityAsync(Guid id, long expectedVersion,
        string ownerId, DateTimeOffset nowUtc, DateTimeOffset expiresUtc,
        CancellationToken ct = default)
        => Task.FromResult<ContinualObjectiveLease?>(null);
    /// <summary>
    /// This is the only default that throws rather than returning a failure value. Callers that
    /// rely on the null-or-false convention must handle NotSupportedException here.
    /// </summary>
    public Task<ContinualObjectiveSnapshot?> TryPrepareSecurityWorkspaceAsync(Guid id,
        long expectedVersion, SydeTor.Abstractions.CodingTasks.CodingWorkspaceIdentity workspace,
        CancellationToken ct = default)
        => throw new NotSupportedException(
            "Durable security workspace preparation is unavailable.");
    public Task<ContinualObjectiveSnapshot?> TryUpdateSecurityRunAsync(Guid id,
        long expectedVersion, SydeTor.Abstractions.Security.SecurityRunState updated,
        CancellationToken ct = default)
        => Task.FromResult<ContinualObjectiveSnapshot?>(null);
    public Task<ContinualObjectiveSnapshot?> TryUpdateCodingRunAsync(Guid id,
        long expectedVersion, SydeTor.Abstractions.CodingTasks.CodingRunState updated,
        MissionAuthority? preparedResources = null,
        CancellationToken ct = default)
        => Task.FromResult<ContinualObjectiveSnapshot?>(null);
    /// <summary>
    /// The default commit carries an authority result of false with the reason code
    /// "mission-steering-store-unavailable", and both trailing flags are false. Steering callers
    /// can therefore report the reason instead of failing silently.
    /// </summary>
    public Task<MissionSteeringCommit> ApplySteeringAsync(
        SydeTor.Agent.Runtime.AgentTurnSteeringRequest request,
        SydeTor.Agent.Runtime.AgentTurnSteeringRegistration registration,
        DateTimeOffset now, CancellationToken ct = default)
        => Task.FromResult(new MissionSteeringCommit(null,
            new SydeTor.Agent.Runtime.MissionSteeringAuthorityResult(false,
                "mission-steering-store-unavailable"), false, false));
    public Task<bool> InitializeLegacyAuthorityAsync(Guid id, string leaseToken,
        MissionAuthority authority, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> SaveConstraintConflictAsync(Guid id, string leaseToken,
        MissionConstraintConflict conflict, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> SaveIntegrationConflictAsync(Guid id, string leaseToken,
        MissionIntegrationConflict conflict, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> AttachRecoveryProofAsync(Guid id, string leaseToken,
        string toolCallId, string recoveryJson, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> SaveExternalDependencyAsync(Guid id, string leaseToken,
        MissionExternalDependency dependency, CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// The default is an empty list, so any sweep over dependency waiters finds nothing to resume.
    /// </summary>
    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> ListDependencyWaitersAsync(
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ContinualObjectiveSnapshot>>(Array.Empty<ContinualObjectiveSnapshot>());
    public Task<bool> ResumeDependencyAsync(Guid id, string interactionId,
        CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> SaveTargetClarificationAsync(Guid id, string leaseToken,
        MissionTargetClarification clarification, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> ResolveTargetClarificationAsync(Guid id, string partition,
        int authorityRevision, string target, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> SetDerivedAuthorityAsync(Guid id, string leaseToken,
        int expectedRevision, MissionAuthority authority, CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// The default result has status "unsupported", no child, and a message saying that atomic
    /// delegation is not configured.
    /// </summary>
    public Task<MissionDelegationResult> CreateDelegationAsync(Guid parentId,
        string parentLeaseToken, long expectedVersion, ContinualObjectiveStart child,
        MissionDelegationLimits limits, DateTimeOffset nowUtc, CancellationToken ct = default)
        => Task.FromResult(new MissionDelegationResult("unsupported", null,
            "Atomic mission delegation is not configured."));
    public Task<bool> SaveJoinWaitAsync(Guid parentId, string parentLeaseToken,
        MissionJoinWait wait, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<bool> RetireDelegationAsync(Guid parentId, string parentLeaseToken,
        Guid childId, long expectedChildVersion, DateTimeOffset nowUtc,
        CancellationToken ct = default)
        => Task.FromResult(false);
    /// <summary>
    /// contextBinding comes after the cancellation token, so a caller who supplies it positionally
    /// must also pass ct.
    /// </summary>
    public Task<bool> MessageChildAsync(Guid parentId, string parentLeaseToken,
        Guid childId, string message, DateTimeOffset nowUtc,
        CancellationToken ct = default, MissionDelegation? contextBinding = null)
        => Task.FromResult(false);
    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> ListChildrenAsync(Guid parentId,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ContinualObjectiveSnapshot>>(Array.Empty<ContinualObjectiveSnapshot>());
    /// <summary>
    /// This overload carries the authority and constraint revisions that were inspected. It
    /// defaults to false even when the shorter ReconcileReceiptAsync is implemented, so a store
    /// must override it separately for revision-checked reconciliation to succeed.
    /// </summary>
    public Task<bool> ReconcileReceiptAsync(Guid id, string leaseToken,
        ContinualToolReceipt receipt, int inspectedAuthorityRevision,
        int inspectedConstraintRevision, CancellationToken ct = default)
        => Task.FromResult(false);
}

/// <summary>
/// Captures a conflict between an exclusion's provenance and a required outcome. It holds the
/// receipt ids offered as evidence, plus optional text on completed work and a verified reason.
/// </summary>
public sealed record MissionConstraintConflict(
    string ExclusionProvenance,
    string RequiredOutcome,
    IReadOnlyList<string> EvidenceReceiptIds,
    string? CompletedWork,
    string? VerifiedReason);

/// <summary>
/// Records the paths reported against two child missions and the time the conflict was detected.
/// </summary>
public sealed record MissionIntegrationConflict(
    IReadOnlyList<string> Paths,
    Guid FirstChildId,
    Guid SecondChildId,
    DateTimeOffset DetectedAtUtc);
