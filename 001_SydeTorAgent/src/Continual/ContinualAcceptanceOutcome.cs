namespace SydeTor.Agent.Continual;

/// <summary>
/// Outcome of judging one continuation's final output. The hold outcomes keep the saved output
/// without repeating work; Accepted, Rejected and Blocked are mission-criterion results.
/// </summary>
public enum ContinualAcceptanceOutcome
{
    Delivered,
    Retry,
    NeedsUserHelp,
    VerificationUnavailable,
    ClosedAuditHold,
    AuditClosureUnknownHold,
    LocalResultContractHold,
    Accepted,
    Rejected,
    Blocked,
}
