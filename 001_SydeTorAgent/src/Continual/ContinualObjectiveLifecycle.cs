using System.Text.Json.Nodes;

namespace SydeTor.Agent.Continual;

public interface IContinualObjectiveReceiptRecovery
{
    /// <summary>True when the turn cannot begin until host-proven recovery reports success.</summary>
    bool NeedsInspection(ContinualObjectiveSnapshot objective, ContinualToolReceipt receipt);

    Task ReconcileAsync(
        ContinualObjectiveExecutionRequest request,
        IContinualObjectiveExecutionReporter reporter,
        CancellationToken ct = default);
}

public enum ContinualReceiptResolutionOutcome
{
    KnownNoEffect,
    KnownOutcome
}

public interface IContinualObjectiveRemainingWork
{
    /// <summary>Returns de-identified objective-owned progress, or null when there is none.</summary>
    Task<string?> InspectRemainingWorkAsync(
        ContinualObjectiveExecutionRequest request,
        CancellationToken ct = default);
}

/// <summary>Complete eligibility signals; an open receipt inspection dominates all of them.</summary>
public enum ContinualReceiptRetentionHold
{
    None,
    MissionGoal,
    GoalActive,
    GoalLeased,
    AttemptOpen,
    TooRecent,
    ReceiptOpen,
    NeedsInspection,
    HostProof,
    ProofObservation,
    NothingToCompact
}
