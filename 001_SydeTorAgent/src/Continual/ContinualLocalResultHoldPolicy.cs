/*
 * Describes the hold placed on an objective whose retained result or effect contract could not be
 * verified: the verdict to return, how to recognise a held snapshot, and whether a transition
 * keeps the candidate and output untouched.
 */
namespace SydeTor.Agent.Continual;

public static class ContinualLocalResultHoldPolicy
{
    public const string Reason = "The retained local result or immutable dispatched effect contract is not verified. Preserve its original candidate and effects without execution, correction, audit or release.";

    /// <summary>
    /// A blank reason falls back to Reason, and the verdict is always flagged
    /// EvaluationUnavailable.
    /// </summary>
    public static ContinualAcceptanceVerdict Verdict(string? reason = null)
        => new(ContinualAcceptanceOutcome.LocalResultContractHold,
            string.IsNullOrWhiteSpace(reason) ? Reason : reason)
        { EvaluationUnavailable = true };

    /// <summary>
    /// Held means uncertain, unscheduled and unleased, with a pending execution-checkpoint
    /// candidate whose attempt number lies between 1 and AttemptCount and which still matches the
    /// last output, null treated as empty.
    /// </summary>
    public static bool IsHeld(ContinualObjectiveSnapshot snapshot) =>
        snapshot.Status == ContinualObjectiveStatus.Uncertain
        && snapshot.NextAttemptAtUtc is null
        && snapshot.LeaseToken is null
        && snapshot.VerificationCandidatePending
        && snapshot.VerificationCandidate is
        {
            Provenance: "execution-checkpoint",
            ExecutionAttempt: > 0
        } checkpoint
        && checkpoint.ExecutionAttempt <= snapshot.AttemptCount
                && ContinualVerificationCandidatePolicy.Matches(snapshot, snapshot.LastOutput ?? "");

    /// <summary>
    /// An existing LastFailure wins, so the first recorded cause survives repeated holds.
    /// </summary>
    public static string FirstCause(
        ContinualObjectiveSnapshot current, string? reason) =>
        string.IsNullOrWhiteSpace(current.LastFailure)
        ? (string.IsNullOrWhiteSpace(reason) ? Reason : reason)!
        : current.LastFailure!;

    /// <summary>
    /// Accepts only a transition that releases the lease, clears the tool, schedules nothing, keeps
    /// the expected candidate and every output and progress field unchanged, and sets a non-blank
    /// failure equal to its feedback and to any earlier failure.
    /// </summary>
    public static bool IsTransition(
        ContinualObjectiveSnapshot current, ContinualObjectiveTransition transition) =>
        transition.RetainedHoldKind == ContinualRetainedVerificationHoldKind.LocalResultOrEffectContractDenied
        && current.VerificationCandidate is not null
        && transition.ExpectedVerificationCandidate is not null
        && transition.ExpectedVerificationCandidate == ContinualVerificationCandidatePolicy.Expect(current)
        && transition.RetainVerificationCandidate
        && transition.Status == ContinualObjectiveStatus.Uncertain
        && transition.NextAttemptAtUtc is null
        && transition.ReleaseLease
        && transition.ClearCurrentTool
        && transition.LastOutput == current.LastOutput
        && transition.LastOutputFingerprint == current.LastOutputFingerprint
        && transition.LastProgressAtUtc == current.LastProgressAtUtc
        && transition.ConsecutiveNoProgress == current.ConsecutiveNoProgress
        && !string.IsNullOrWhiteSpace(transition.LastFailure)
        && (string.IsNullOrWhiteSpace(current.LastFailure)
            || transition.LastFailure == current.LastFailure)
        && transition.ContinuationFeedback == transition.LastFailure;
}
