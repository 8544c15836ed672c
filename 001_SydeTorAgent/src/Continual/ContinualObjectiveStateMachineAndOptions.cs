/*
 * Turns the outcome of one attempt at a continual objective into the next transition to persist,
 * and supplies the schedule and due checks a host polls with. FromVerdict starts from the
 * acceptance verdict and rewrites it in a fixed order: mission, evidence, input, conflict,
 * verification, attempt-limit and no-progress rules. It then derives the status, the next attempt
 * time and the no-progress counter. FromTurnError and FromTerminalError do the same for turns that
 * produced no verdict. The no-progress counter carried in the snapshot drives all three backoff
 * curves and the move to the attention schedule.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Host-owned state transitions for a continual objective. The model remains free to choose how to
/// continue; persistence and dispatch semantics are supplied by the durable host.
/// </summary>
public sealed class ContinualObjectiveStateMachine
{
    private readonly TimeProvider _time;
    private readonly ContinualObjectiveOptions _options;

    public ContinualObjectiveStateMachine(
        TimeProvider timeProvider,
        ContinualObjectiveOptions options)
    {
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validate throws ArgumentOutOfRangeException for the first inconsistent setting. It runs
        // only in this constructor, so later changes to the options' settable properties are not
        // rechecked.
        _options.Validate();
    }

    /// <summary>
    /// Each step below may replace the verdict or the status, so later rules override earlier ones.
    /// The attempt allowance and the no-progress threshold are applied last, on the status the
    /// earlier steps left.
    /// </summary>
    public ContinualObjectiveTransition FromVerdict(
        ContinualObjectiveSnapshot current,
        string finalOutput,
        ContinualAcceptanceVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(finalOutput);
        ArgumentNullException.ThrowIfNull(verdict);
        // The three hold outcomes bypass every downgrade below. They keep the previous output,
        // fingerprint, progress time and no-progress count.
        var closedAuditHold =
            verdict.Outcome is ContinualAcceptanceOutcome.ClosedAuditHold or
            ContinualAcceptanceOutcome.AuditClosureUnknownHold or
            ContinualAcceptanceOutcome.LocalResultContractHold;
        if (verdict.Outcome == ContinualAcceptanceOutcome.LocalResultContractHold)
        {
            verdict = verdict with
            {
                Reason = ContinualLocalResultHoldPolicy.FirstCause(current, verdict.Reason),
            };
        }
        // Under an assigned mission, a routine confirmation request is retried instead of being
        // accepted.
        if (!closedAuditHold &&
            current.Mission is not null &&
            MissionInterruptionPolicy.IsRoutineConfirmation(finalOutput))
        {
            verdict = new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.Retry,
                "Unnecessary confirmation defect: the assigned mission already authorizes routine implementation. Inspect the current state and continue the authorized work without requesting renewal of authority.");
        }
        // Delivery is refused while MissionTransitions reports missing evidence, and its message
        // becomes the retry reason.
        if (verdict.Outcome == ContinualAcceptanceOutcome.Delivered &&
            MissionTransitions.MissingEvidence(current) is { } missingEvidence)
        {
            verdict = new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.Retry, missingEvidence);
        }
        // A request for user help is downgraded to a retry unless the host has recorded a real
        // need: an unresolved external dependency, or a target clarification that still lacks a
        // selected target. A null dependency counts as resolved.
        if (!closedAuditHold &&
            current.Mission is not null &&
            verdict.Outcome == ContinualAcceptanceOutcome.NeedsUserHelp &&
            (current.ExternalDependency?.Resolved ?? true) &&
            current.TargetClarification is not { SelectedTarget: null })
        {
            verdict = new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.Retry,
                "No host-verified indispensable input need was recorded. Diagnose the failure, exhaust authorized alternatives and continue independent work; do not ask to continue.");
        }
        var now = _time.GetUtcNow();
        // The fingerprint is the SHA-256 of the output. It is compared ordinally with the stored
        // one to detect a repeated answer.
        var fingerprint = closedAuditHold
            ? current.LastOutputFingerprint
            : Fingerprint(finalOutput);
        // Only a Retry counts as no progress, and only when its evaluation was unavailable or its
        // output hashes the same as before; that adds one, saturating at int.MaxValue. Any other
        // outcome resets the count to 0. Example: a stored count of 3 with the same output retried
        // gives 4, and a changed output gives 0.
        var noProgress = closedAuditHold
            ? current.ConsecutiveNoProgress
            : verdict.Outcome == ContinualAcceptanceOutcome.Retry &&
                (verdict.EvaluationUnavailable ||
                    string.Equals(
                        current.LastOutputFingerprint,
                        fingerprint,
                        StringComparison.Ordinal))
                ? current.ConsecutiveNoProgress == int.MaxValue
                    ? int.MaxValue
                    : current.ConsecutiveNoProgress + 1
                : 0;
        var status = verdict.Outcome switch
        {
            ContinualAcceptanceOutcome.Delivered => ContinualObjectiveStatus.Completed,
            ContinualAcceptanceOutcome.NeedsUserHelp => ContinualObjectiveStatus.WaitingForInput,
            ContinualAcceptanceOutcome.VerificationUnavailable =>
                ContinualObjectiveStatus.VerificationPending,
            ContinualAcceptanceOutcome.ClosedAuditHold => ContinualObjectiveStatus.Uncertain,
            ContinualAcceptanceOutcome.AuditClosureUnknownHold => ContinualObjectiveStatus.Uncertain,
            ContinualAcceptanceOutcome.LocalResultContractHold => ContinualObjectiveStatus.Uncertain,
            _ => ContinualObjectiveStatus.RetryScheduled
        };
        // Host-recorded blockers override the model's verdict: a pending clarification or an
        // unresolved dependency waits for input, whatever the outcome was.
        if (!closedAuditHold &&
            current.TargetClarification is { SelectedTarget: null })
        {
            status = ContinualObjectiveStatus.WaitingForInput;
        }
        if (!closedAuditHold &&
            current.ExternalDependency is { Resolved: false })
        {
            status = ContinualObjectiveStatus.WaitingForInput;
        }
        // A constraint conflict fails the objective even after a check above set WaitingForInput.
        // The reason then carries the verified conflict.
        if (!closedAuditHold && current.ConstraintConflict is { } constraintConflict)
        {
            status = ContinualObjectiveStatus.Failed;
            verdict = new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.Retry,
                "Constraint conflict: " + constraintConflict.VerifiedReason);
        }
        // Completed still needs MissionVerification to accept the verdict's verification.
        // Otherwise the objective falls back to VerificationPending, with the returned error as
        // the reason.
        if (status == ContinualObjectiveStatus.Completed &&
            MissionVerification.ValidateCompletion(current, verdict.Verification, finalOutput) is { } verificationError)
        {
            status = ContinualObjectiveStatus.VerificationPending;
            verdict = verdict with
            {
                Outcome = ContinualAcceptanceOutcome.VerificationUnavailable,
                Reason = verificationError,
            };
        }
        if (closedAuditHold)
        {
            status = ContinualObjectiveStatus.Uncertain;
        }
        // A VerificationUnavailable outcome is not a Retry, so the counter above was reset to 0.
        // It is recomputed from the stored count, so a repeated or unevaluated output still
        // accumulates while verification is pending, without being counted twice.
        if (status == ContinualObjectiveStatus.VerificationPending &&
            (verdict.EvaluationUnavailable ||
                string.Equals(current.LastOutputFingerprint, fingerprint, StringComparison.Ordinal)))
        {
            noProgress = current.ConsecutiveNoProgress == int.MaxValue
                ? int.MaxValue
                : current.ConsecutiveNoProgress + 1;
        }
        // The allowance is checked only for statuses that would schedule another run. A null
        // MaximumAttempts means no limit; reaching it fails the objective and prefixes the reason.
        if (!closedAuditHold &&
            (status == ContinualObjectiveStatus.RetryScheduled ||
                status == ContinualObjectiveStatus.VerificationPending) &&
            current.Mission?.MaximumAttempts is { } maximumAttempts &&
            current.AttemptCount >= maximumAttempts)
        {
            status = ContinualObjectiveStatus.Failed;
            verdict = verdict with
            {
                Reason = $"Assigned attempt allowance ({maximumAttempts}) exhausted. {verdict.Reason}",
            };
        }
        // With the default threshold of 20, a retry whose counter reaches 20 moves to the
        // attention schedule.
        if (status == ContinualObjectiveStatus.RetryScheduled &&
            ReachedNoProgressThreshold(noProgress))
        {
            status = ContinualObjectiveStatus.AttentionRequired;
            verdict = verdict with
            {
                Reason = NoProgressAttentionReason(noProgress, verdict.Reason),
            };
        }
        // Only the three scheduled statuses get a next attempt time, each from its own curve over
        // the final counter; all other statuses get null. A Completed status clears both reason
        // arguments.
        return new ContinualObjectiveTransition(
            status,
            now,
            closedAuditHold ? current.LastProgressAtUtc : now,
            status switch
            {
                ContinualObjectiveStatus.RetryScheduled =>
                    now + RetryBackoff(noProgress),
                ContinualObjectiveStatus.AttentionRequired =>
                    now + AttentionRetryBackoff(noProgress),
                ContinualObjectiveStatus.VerificationPending =>
                    now + VerificationBackoff(noProgress),
                _ => default(DateTimeOffset?)
            },
            closedAuditHold ? current.LastOutput : finalOutput,
            status == ContinualObjectiveStatus.Completed ? null : verdict.Reason,
            fingerprint,
            status == ContinualObjectiveStatus.Completed ? null : verdict.Reason,
            noProgress)
        {
            // A hold keeps the current verification candidate. A retry whose verdict confirms it
            // had no effect clears the candidate.
            RetainVerificationCandidate = closedAuditHold,
            Verification = verdict.Verification,
            ClearVerificationCandidate =
                status == ContinualObjectiveStatus.RetryScheduled &&
                verdict.Outcome == ContinualAcceptanceOutcome.Retry &&
                verdict.NoEffectConfirmed,
            RetainedHoldKind = verdict.Outcome ==
                ContinualAcceptanceOutcome.LocalResultContractHold
                ? ContinualRetainedVerificationHoldKind.LocalResultOrEffectContractDenied
                : null
        };
    }

    /// <summary>
    /// A failed turn never counts as progress. Otherwise the counter grows by one, and the last
    /// output, fingerprint and progress time carry over unchanged. An exhausted attempt allowance
    /// makes the error terminal instead.
    /// </summary>
    public ContinualObjectiveTransition FromTurnError(
        ContinualObjectiveSnapshot current,
        string error,
        bool requiresAttention = false)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (current.Mission?.MaximumAttempts is { } maximumAttempts &&
            current.AttemptCount >= maximumAttempts)
        {
            return FromTerminalError(
                current,
                $"Assigned attempt allowance ({maximumAttempts}) exhausted. {error}");
        }

        var now = _time.GetUtcNow();
        var noProgress = current.ConsecutiveNoProgress == int.MaxValue
            ? int.MaxValue
            : current.ConsecutiveNoProgress + 1;
        // A caller-requested attention keeps its error text. Only a switch caused by the threshold
        // prefixes the no-progress explanation.
        if (!requiresAttention && ReachedNoProgressThreshold(noProgress))
        {
            requiresAttention = true;
            error = NoProgressAttentionReason(noProgress, error);
        }
        return new ContinualObjectiveTransition(
            requiresAttention
                ? ContinualObjectiveStatus.AttentionRequired
                : ContinualObjectiveStatus.RetryScheduled,
            now,
            current.LastProgressAtUtc,
            now + (requiresAttention
                ? AttentionRetryBackoff(noProgress)
                : RetryBackoff(noProgress)),
            current.LastOutput,
            error,
            current.LastOutputFingerprint,
            error,
            noProgress);
    }

    private bool ReachedNoProgressThreshold(int consecutiveNoProgress) =>
        consecutiveNoProgress >= _options.NoProgressAttentionThreshold;

    private static string NoProgressAttentionReason(int consecutiveNoProgress, string? reason) =>
        "No progress after " + consecutiveNoProgress
        + " consecutive attempts; retrying on the long attention schedule. "
        + (reason ?? string.Empty);

    /// <summary>
    /// Marks the objective Failed with the default next attempt value, and keeps the prior output,
    /// fingerprint, progress time and no-progress count.
    /// </summary>
    public ContinualObjectiveTransition FromTerminalError(
        ContinualObjectiveSnapshot current,
        string error)
    {
        ArgumentNullException.ThrowIfNull(current);
        var now = _time.GetUtcNow();
        return new ContinualObjectiveTransition(
            ContinualObjectiveStatus.Failed,
            now,
            current.LastProgressAtUtc,
            default,
            current.LastOutput,
            error,
            current.LastOutputFingerprint,
            error,
            current.ConsecutiveNoProgress);
    }

    /// <summary>
    /// An Active objective is due once its lease is missing or has lapsed, so a lease still running
    /// blocks another pickup. A scheduled status is due when its next attempt time is missing or
    /// has passed, and every other status is not due.
    /// </summary>
    public bool IsDue(ContinualObjectiveSnapshot objective)
    {
        ArgumentNullException.ThrowIfNull(objective);
        var now = _time.GetUtcNow();
        return objective.Status switch
        {
            ContinualObjectiveStatus.Active =>
                objective.LeaseExpiresAtUtc is null || objective.LeaseExpiresAtUtc <= now,
            ContinualObjectiveStatus.RetryScheduled or
            ContinualObjectiveStatus.VerificationPending or
            ContinualObjectiveStatus.AttentionRequired =>
                objective.NextAttemptAtUtc is null || objective.NextAttemptAtUtc <= now,
            _ => false
        };
    }

    /// <summary>
    /// WaitingForInput counts as terminal; AttentionRequired, VerificationPending and Uncertain do
    /// not.
    /// </summary>
    public static bool IsTerminal(ContinualObjectiveStatus status) =>
        status is ContinualObjectiveStatus.Completed or
            ContinualObjectiveStatus.WaitingForInput or
            ContinualObjectiveStatus.Failed or
            ContinualObjectiveStatus.Cancelled;

    /// <summary>
    /// Doubles BaseRetryDelay per no-progress attempt and caps the result at MaximumRetryDelay. The
    /// exponent clamp keeps the double product finite, and Math.Min runs before the cast to long.
    /// With defaults, 0 gives 2 s and 3 gives 16 s; 8 would give 512 s and is capped at 300 s.
    /// </summary>
    public TimeSpan RetryBackoff(int consecutiveNoProgress)
    {
        var exponent = Math.Clamp(consecutiveNoProgress, 0, 30);
        var multiplier = Math.Pow(2, exponent);
        return TimeSpan.FromTicks((long)Math.Min(
            _options.MaximumRetryDelay.Ticks,
            _options.BaseRetryDelay.Ticks * multiplier));
    }

    /// <summary>
    /// The exponent n-1 makes the first no-progress attempt use AttentionRetryDelay itself, and the
    /// delay doubles up to MaximumAttentionRetryDelay. The result is never shorter than
    /// RetryBackoff for the same count. With defaults, 1 gives 15 min (against 4 s), and 20 reaches
    /// the 6 h cap.
    /// </summary>
    public TimeSpan AttentionRetryBackoff(int consecutiveNoProgress)
    {
        var exponent = Math.Clamp(consecutiveNoProgress - 1, 0, 30);
        var ticks = (long)Math.Min(
            _options.MaximumAttentionRetryDelay.Ticks,
            _options.AttentionRetryDelay.Ticks * Math.Pow(2, exponent));
        return TimeSpan.FromTicks(Math.Max(ticks, RetryBackoff(consecutiveNoProgress).Ticks));
    }

    /// <summary>
    /// The Math.Max floor keeps the result at least VerificationRetryDelay even when
    /// MaximumAttentionRetryDelay is smaller, since Validate does not compare the two. With
    /// defaults, 0 gives 15 s and 2 gives 60 s.
    /// </summary>
    public TimeSpan VerificationBackoff(int consecutiveNoProgress)
    {
        var exponent = Math.Clamp(consecutiveNoProgress, 0, 30);
        var ticks = (long)Math.Min(
            _options.MaximumAttentionRetryDelay.Ticks,
            _options.VerificationRetryDelay.Ticks * Math.Pow(2, exponent));
        return TimeSpan.FromTicks(Math.Max(ticks, _options.VerificationRetryDelay.Ticks));
    }

    public DateTimeOffset NewLeaseExpiry() =>
        _time.GetUtcNow() + _options.ExecutionLeaseDuration;

    /// <summary>
    /// The result is always 64 lowercase hex characters, taken over the UTF-8 bytes of the value.
    /// </summary>
    internal static string Fingerprint(string value)
    {
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}

public sealed class ContinualObjectiveOptions
{
    public TimeSpan BaseRetryDelay { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan MaximumRetryDelay { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan AttentionRetryDelay { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan MaximumAttentionRetryDelay { get; set; } = TimeSpan.FromHours(6);
    public TimeSpan VerificationRetryDelay { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The number of consecutive no-progress attempts at which a retry moves to the attention
    /// schedule. It must be at least 1.
    /// </summary>
    public int NoProgressAttentionThreshold { get; set; } = 20;
    public TimeSpan ExecutionLeaseDuration { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);
    public int DueBatchSize { get; set; } = 8;

    /// <summary>
    /// Delays must be positive, and each maximum must be at least its base. The heartbeat must be
    /// strictly shorter than the lease (the defaults are 10 s against 30 s), and DueBatchSize must
    /// be from 1 to 1000.
    /// </summary>
    internal void Validate()
    {
        if (BaseRetryDelay <= TimeSpan.Zero) throw Invalid(nameof(BaseRetryDelay));
        if (MaximumRetryDelay < BaseRetryDelay) throw Invalid(nameof(MaximumRetryDelay));
        if (AttentionRetryDelay <= TimeSpan.Zero) throw Invalid(nameof(AttentionRetryDelay));
        if (MaximumAttentionRetryDelay < AttentionRetryDelay)
            throw Invalid(nameof(MaximumAttentionRetryDelay));
        if (VerificationRetryDelay <= TimeSpan.Zero) throw Invalid(nameof(VerificationRetryDelay));
        if (NoProgressAttentionThreshold < 1) throw Invalid(nameof(NoProgressAttentionThreshold));
        if (ExecutionLeaseDuration <= TimeSpan.Zero) throw Invalid(nameof(ExecutionLeaseDuration));
        if (HeartbeatInterval <= TimeSpan.Zero || HeartbeatInterval >= ExecutionLeaseDuration)
            throw Invalid(nameof(HeartbeatInterval));
        if (PollInterval <= TimeSpan.Zero) throw Invalid(nameof(PollInterval));
        if (DueBatchSize is < 1 or > 1000) throw Invalid(nameof(DueBatchSize));
    }

    private static ArgumentOutOfRangeException Invalid(string name) =>
        new(name, "Continual-objective timing and batch settings must be positive and internally consistent.");
}
