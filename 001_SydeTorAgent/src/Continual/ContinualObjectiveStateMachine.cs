/*
 * Computes the next status, timestamps, retry time and bookkeeping for a long-running objective
 * from a snapshot, and returns them as a ContinualObjectiveTransition without storing anything.
 * FromVerdict applies a fixed sequence of overrides to an evaluation verdict, while FromTurnError
 * and FromTerminalError handle failed turns. A consecutive no-progress counter rises when the
 * SHA-256 fingerprint of the output repeats or evaluation is unavailable, and it drives both the
 * exponential backoffs and escalation to AttentionRequired. Hold outcomes freeze the stored
 * output, fingerprint, counter and progress time. IsDue and NewLeaseExpiry read the same clock to
 * decide when a stored objective may run again.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Continual;

public sealed class ContinualObjectiveStateMachine
{
    /// <summary>
    /// The single source of current time for transitions, due checks and lease expiry.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ContinualObjectiveOptions _options;
    public ContinualObjectiveStateMachine(TimeProvider timeProvider, ContinualObjectiveOptions options)
    {
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Options are validated once here, and the backoff methods read them on every call without
        // rechecking.
        _options.Validate();
    }

    public ContinualObjectiveTransition FromVerdict(
        ContinualObjectiveSnapshot current,
        string finalOutput,
        ContinualAcceptanceVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(finalOutput);
        ArgumentNullException.ThrowIfNull(verdict);
        // Hold outcomes keep the previous output, fingerprint, counter and progress time, and they
        // bypass the mission overrides below.
        var closedHold = verdict.Outcome is ContinualAcceptanceOutcome.ClosedAuditHold or ContinualAcceptanceOutcome.AuditClosureUnknownHold or ContinualAcceptanceOutcome.LocalResultContractHold;
        // For a local result-contract hold, the reason becomes whatever
        // ContinualLocalResultHoldPolicy.FirstCause returns for the snapshot and the original
        // reason.
        if (verdict.Outcome == ContinualAcceptanceOutcome.LocalResultContractHold) verdict = verdict with { Reason = ContinualLocalResultHoldPolicy.FirstCause(current, verdict.Reason) };
        // When a mission is assigned, an output that MissionInterruptionPolicy judges to be a
        // routine confirmation request becomes a Retry, even if the verdict was Delivered.
        if (!closedHold && current.Mission is not null && MissionInterruptionPolicy.IsRoutineConfirmation(finalOutput))
            verdict = new(ContinualAcceptanceOutcome.Retry, "Unnecessary confirmation defect: the assigned mission already authorizes routine implementation. Inspect the current state and continue the authorized work without requesting renewal of authority.");
        // A delivery is downgraded to Retry when MissionTransitions.MissingEvidence reports a gap
        // for the snapshot.
        if (verdict.Outcome == ContinualAcceptanceOutcome.Delivered)
        {
            var missingEvidence = MissionTransitions.MissingEvidence(current);
            if (missingEvidence is not null) verdict = new(ContinualAcceptanceOutcome.Retry, missingEvidence);
        }
        // A mission's request for user help stands only when the host recorded an unresolved
        // external dependency or a target clarification with no selected target. With neither, it
        // becomes a Retry.
        if (!closedHold && current.Mission is not null && verdict.Outcome == ContinualAcceptanceOutcome.NeedsUserHelp &&
            current.ExternalDependency?.Resolved != false && current.TargetClarification is not { SelectedTarget: null })
            verdict = new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.Retry, "No host-verified indispensable input need was recorded. Diagnose the failure, exhaust authorized alternatives and continue independent work; do not ask to continue.");
        var now = _time.GetUtcNow();
        // Holds reuse the stored fingerprint, so a held output never counts as either new or
        // repeated.
        var fingerprint = closedHold ? current.LastOutputFingerprint : Fingerprint(finalOutput);
        // Only a Retry whose output hashes the same as before, or whose evaluation was
        // unavailable, raises the counter, which saturates at int.MaxValue. Any other non-hold
        // verdict resets it to 0: with a counter of 2, an identical output gives 3 and a changed
        // one gives 0.
        var noProgress = closedHold ? current.ConsecutiveNoProgress :
            verdict.Outcome == ContinualAcceptanceOutcome.Retry && (verdict.EvaluationUnavailable || string.Equals(current.LastOutputFingerprint, fingerprint, StringComparison.Ordinal))
                ? current.ConsecutiveNoProgress == int.MaxValue ? int.MaxValue : current.ConsecutiveNoProgress + 1
                : 0;
        // Outcomes not listed, including Retry, map to RetryScheduled.
        var status = verdict.Outcome switch
        {
            ContinualAcceptanceOutcome.Delivered => ContinualObjectiveStatus.Completed,
            ContinualAcceptanceOutcome.NeedsUserHelp => ContinualObjectiveStatus.WaitingForInput,
            ContinualAcceptanceOutcome.VerificationUnavailable => ContinualObjectiveStatus.VerificationPending,
            ContinualAcceptanceOutcome.ClosedAuditHold => ContinualObjectiveStatus.Uncertain,
            ContinualAcceptanceOutcome.AuditClosureUnknownHold => ContinualObjectiveStatus.Uncertain,
            ContinualAcceptanceOutcome.LocalResultContractHold => ContinualObjectiveStatus.Uncertain,
            _ => ContinualObjectiveStatus.RetryScheduled
        };
        // Host-recorded blockers override the verdict: an unselected target or an unresolved
        // dependency means WaitingForInput, and a constraint conflict below overrides both with
        // Failed.
        if (!closedHold && current.TargetClarification is { SelectedTarget: null }) status = ContinualObjectiveStatus.WaitingForInput;
        if (!closedHold && current.ExternalDependency is { Resolved: false }) status = ContinualObjectiveStatus.WaitingForInput;
        if (!closedHold && current.ConstraintConflict is { } conflict)
        {
            status = ContinualObjectiveStatus.Failed;
            // The outcome becomes Retry only to carry the conflict reason. The status stays
            // Failed, so no retry time is set.
            verdict = new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.Retry, $"Constraint conflict: {conflict.VerifiedReason}");
        }
        // A completion must still pass MissionVerification.ValidateCompletion. A failure message
        // keeps the objective in VerificationPending with that message as the reason.
        if (status == ContinualObjectiveStatus.Completed)
        {
            var verificationFailure = MissionVerification.ValidateCompletion(
                current,
                verdict.Verification,
                finalOutput);
            if (verificationFailure is not null)
            {
                status = ContinualObjectiveStatus.VerificationPending;
                verdict = verdict with
                {
                    Outcome = ContinualAcceptanceOutcome.VerificationUnavailable,
                    Reason = verificationFailure
                };
            }
        }
        // Ensures every hold ends as Uncertain, whatever the steps above set.
        if (closedHold) status = ContinualObjectiveStatus.Uncertain;
        // VerificationPending counts as no progress on the same terms as Retry, rebuilt from the
        // snapshot's counter. With a counter of 2, a repeated output gives 3 even though the
        // earlier step set 0.
        if (status == ContinualObjectiveStatus.VerificationPending &&
            (verdict.EvaluationUnavailable || string.Equals(current.LastOutputFingerprint, fingerprint, StringComparison.Ordinal)))
            noProgress = current.ConsecutiveNoProgress == int.MaxValue ? int.MaxValue : current.ConsecutiveNoProgress + 1;
        // Attempt limits apply only to statuses that would run again. An AttemptCount equal to
        // MaximumAttempts, say 5 of 5, already fails.
        if (!closedHold && status is ContinualObjectiveStatus.RetryScheduled or ContinualObjectiveStatus.VerificationPending)
        {
            var maximumAttempts = current.Mission?.MaximumAttempts;
            if (maximumAttempts is not null && current.AttemptCount >= maximumAttempts.Value)
            {
                status = ContinualObjectiveStatus.Failed;
                verdict = verdict with { Reason = $"Assigned attempt allowance ({maximumAttempts.Value}) exhausted. {verdict.Reason}" };
            }
        }
        // RetryScheduled escalates to AttentionRequired once the counter reaches the configured
        // threshold. VerificationPending is never escalated here.
        if (status == ContinualObjectiveStatus.RetryScheduled && ReachedNoProgressThreshold(noProgress))
        {
            status = ContinualObjectiveStatus.AttentionRequired;
            verdict = verdict with { Reason = NoProgressAttentionReason(noProgress, verdict.Reason) };
        }
        var nextStatus = status;
        var lastCompletedAttemptAtUtc = now;
        // Holds do not count as progress, so the stored progress time is kept.
        var lastProgressAtUtc = closedHold ? current.LastProgressAtUtc : now;
        // Waiting, Uncertain, Completed and Failed objectives get no retry time.
        DateTimeOffset? nextAttemptAtUtc = status switch
        {
            ContinualObjectiveStatus.RetryScheduled => now + RetryBackoff(noProgress),
            ContinualObjectiveStatus.AttentionRequired => now + AttentionRetryBackoff(noProgress),
            ContinualObjectiveStatus.VerificationPending => now + VerificationBackoff(noProgress),
            _ => null
        };
        // Completed transitions carry no reason in either reason position, and a hold keeps the
        // previous output. The verification candidate is retained for holds and cleared only for a
        // scheduled Retry that confirmed no effect.
        return new ContinualObjectiveTransition(
            nextStatus,
            lastCompletedAttemptAtUtc,
            lastProgressAtUtc,
            nextAttemptAtUtc,
            closedHold ? current.LastOutput : finalOutput,
            status == ContinualObjectiveStatus.Completed ? null : verdict.Reason,
            fingerprint,
            status == ContinualObjectiveStatus.Completed ? null : verdict.Reason,
            noProgress,
            true,
            true)
        {
            Verification = verdict.Verification,
            RetainVerificationCandidate = closedHold,
            ClearVerificationCandidate = status == ContinualObjectiveStatus.RetryScheduled &&
                verdict.Outcome == ContinualAcceptanceOutcome.Retry &&
                verdict.NoEffectConfirmed,
            RetainedHoldKind = verdict.Outcome == ContinualAcceptanceOutcome.LocalResultContractHold
                ? ContinualRetainedVerificationHoldKind.LocalResultOrEffectContractDenied
                : null
        };
    }

    public ContinualObjectiveTransition FromTurnError(
        ContinualObjectiveSnapshot current,
        string error,
        bool requiresAttention = false)
    {
        ArgumentNullException.ThrowIfNull(current);
        var maximumAttempts = current.Mission?.MaximumAttempts;
        // An exhausted attempt allowance ends the objective through FromTerminalError before the
        // counter changes.
        if (maximumAttempts is not null && current.AttemptCount >= maximumAttempts.Value)
            return FromTerminalError(current, $"Assigned attempt allowance ({maximumAttempts.Value}) exhausted. {error}");
        var now = _time.GetUtcNow();
        // Every turn error counts as no progress, saturating at int.MaxValue.
        var noProgress = current.ConsecutiveNoProgress == int.MaxValue ? int.MaxValue : current.ConsecutiveNoProgress + 1;
        // A caller that already asked for attention keeps its error text unprefixed. Otherwise,
        // reaching the threshold escalates and prefixes the count.
        if (!requiresAttention && ReachedNoProgressThreshold(noProgress))
        {
            requiresAttention = true;
            error = NoProgressAttentionReason(noProgress, error);
        }
        // The stored output, fingerprint and progress time carry over unchanged, and the error
        // fills both reason positions.
        return new ContinualObjectiveTransition(
            requiresAttention ? ContinualObjectiveStatus.AttentionRequired : ContinualObjectiveStatus.RetryScheduled,
            now,
            current.LastProgressAtUtc,
            now + (requiresAttention ? AttentionRetryBackoff(noProgress) : RetryBackoff(noProgress)),
            current.LastOutput,
            error,
            current.LastOutputFingerprint,
            error,
            noProgress,
            true,
            true);
    }

    private bool ReachedNoProgressThreshold(int consecutiveNoProgress) => consecutiveNoProgress >= _options.NoProgressAttentionThreshold;

    /// <summary>
    /// A null reason leaves only the count sentence.
    /// </summary>
    private static string NoProgressAttentionReason(int consecutiveNoProgress, string reason) =>
        $"No progress after {consecutiveNoProgress} consecutive attempts; retrying on the long attention schedule. {reason ?? string.Empty}";

    public ContinualObjectiveTransition FromTerminalError(ContinualObjectiveSnapshot current, string error)
    {
        ArgumentNullException.ThrowIfNull(current);
        var now = _time.GetUtcNow();
        // Failed with no next attempt time, so IsDue never selects it again. The no-progress
        // counter keeps its value.
        return new ContinualObjectiveTransition(
            ContinualObjectiveStatus.Failed,
            now,
            current.LastProgressAtUtc,
            null,
            current.LastOutput,
            error,
            current.LastOutputFingerprint,
            error,
            current.ConsecutiveNoProgress,
            true,
            true);
    }

    public bool IsDue(ContinualObjectiveSnapshot objective)
    {
        ArgumentNullException.ThrowIfNull(objective);
        var now = _time.GetUtcNow();
        // A Ready objective is due when it holds no lease or its lease has expired. The retrying
        // statuses are due once their next attempt time has passed, or when none is set. Every
        // other status is never due.
        return objective.Status switch
        {
            ContinualObjectiveStatus.Ready => objective.LeaseExpiresAtUtc is null || objective.LeaseExpiresAtUtc <= now,
            ContinualObjectiveStatus.RetryScheduled or ContinualObjectiveStatus.VerificationPending or ContinualObjectiveStatus.AttentionRequired =>
                objective.NextAttemptAtUtc is null || objective.NextAttemptAtUtc <= now,
            _ => false
        };
    }

    /// <summary>
    /// AttentionRequired, WaitingForInput, Uncertain and VerificationPending do not count as
    /// terminal.
    /// </summary>
    public static bool IsTerminal(ContinualObjectiveStatus status) => status is
        ContinualObjectiveStatus.Completed or ContinualObjectiveStatus.Cancelled or
        ContinualObjectiveStatus.Failed or ContinualObjectiveStatus.Superseded;

    public TimeSpan RetryBackoff(int consecutiveNoProgress)
    {
        // Clamping to 0..30 turns a negative counter into the base delay and bounds the power of
        // two before the cap is applied.
        var exponent = Math.Clamp(consecutiveNoProgress, 0, 30);
        // Computed in double and capped before conversion. With a 30 s base, counter 3 gives 240
        // s; with a 10-minute cap, counter 5 gives 600 s instead of 960 s.
        var ticks = Math.Min(_options.MaximumRetryDelay.Ticks, _options.BaseRetryDelay.Ticks * Math.Pow(2, exponent));
        return TimeSpan.FromTicks((long)ticks);
    }

    public TimeSpan AttentionRetryBackoff(int consecutiveNoProgress)
    {
        // The exponent is one less than the counter, so counter 1 gets the plain
        // AttentionRetryDelay and each further step doubles it, up to MaximumAttentionRetryDelay.
        var exponent = Math.Clamp(consecutiveNoProgress - 1, 0, 30);
        var attention = Math.Min(_options.MaximumAttentionRetryDelay.Ticks, _options.AttentionRetryDelay.Ticks * Math.Pow(2, exponent));
        // The result is never shorter than the ordinary retry delay for the same counter, even
        // when the attention cap is lower.
        return TimeSpan.FromTicks(Math.Max((long)attention, RetryBackoff(consecutiveNoProgress).Ticks));
    }

    public TimeSpan VerificationBackoff(int consecutiveNoProgress)
    {
        var exponent = Math.Clamp(consecutiveNoProgress, 0, 30);
        // Verification retries double from VerificationRetryDelay but share the attention cap.
        var verification = Math.Min(_options.MaximumAttentionRetryDelay.Ticks,
            _options.VerificationRetryDelay.Ticks * Math.Pow(2, exponent));
        // The floor keeps the wait at least VerificationRetryDelay even when that cap is smaller.
        return TimeSpan.FromTicks(Math.Max((long)verification, _options.VerificationRetryDelay.Ticks));
    }

    /// <summary>
    /// Sets the lease end that IsDue compares against for Ready objectives.
    /// </summary>
    public DateTimeOffset NewLeaseExpiry() => _time.GetUtcNow() + _options.ExecutionLeaseDuration;
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 output. FromVerdict compares it ordinally with the
    /// stored fingerprint to detect repeated output.
    /// </summary>
    internal static string Fingerprint(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
