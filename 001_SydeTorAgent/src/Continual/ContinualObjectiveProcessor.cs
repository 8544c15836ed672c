/*
 * Runs durable continual objectives in bounded passes. StartOrJoinAsync sanitizes and registers an
 * objective, and ProcessDueAsync feeds each due objective to ProcessAsync. ProcessAsync claims a
 * lease and then either reverifies a saved result or runs the registered executor, turning the
 * acceptance verdict into a state-machine transition that the store applies under the lease token.
 * While a pass runs, a heartbeat loop and a deadline watcher share one linked cancellation source,
 * and a reporter writes tool receipts and progress under the same lease. Activity publishing is
 * best-effort and never replaces stored state, while StopAsync cancels a running pass and retries
 * an optimistic stop.
 */
using System.Collections.Concurrent;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Continual;

public sealed partial class ContinualObjectiveProcessor : IContinualObjectiveProcessor
{
    /// <summary>
    /// Durable row store for objectives: reads, lease claims and heartbeats, transitions,
    /// verification candidates, receipts and progress all go through it.
    /// </summary>
    private readonly IContinualObjectiveStore _store;
    /// <summary>
    /// Turns acceptance verdicts and turn or terminal errors into transitions, and supplies the
    /// lease expiry used when claiming.
    /// </summary>
    private readonly ContinualObjectiveStateMachine _stateMachine;
    /// <summary>
    /// Judges whether output meets the objective; its RequiresExecutionCheckpoint and
    /// RequiresRetainedVerificationCandidate flags steer which recovery paths the processor takes.
    /// </summary>
    private readonly IContinualObjectiveAcceptanceService _acceptance;
    private readonly IContinualObjectiveExecutorRegistry _executors;
    private readonly IContinualObjectiveActivitySink _activity;
    private readonly IContinualObjectiveTextSanitizer _sanitizer;
    private readonly IContinualObjectiveContinuationPromptBuilder _prompts;
    /// <summary>
    /// Per-objective registry of cancellation sources, which lets StopAsync cancel a pass running
    /// in this process.
    /// </summary>
    private readonly IContinualObjectiveExecutionControl _executionControl;
    private readonly TimeProvider _time;
    /// <summary>
    /// Supplies DueBatchSize, ExecutionLeaseDuration and HeartbeatInterval for the loops below.
    /// </summary>
    private readonly ContinualObjectiveOptions _options;
    /// <summary>
    /// Optional budget ledger; when it is null, the undispatched-reservation refund after each pass
    /// does nothing.
    /// </summary>
    private readonly SydeTor.Abstractions.Budgets.IMissionBudgetLedger? _budgets;
    private readonly ILogger<ContinualObjectiveProcessor> _logger;

    /// <summary>
    /// Only stores its dependencies; the budget ledger and logger may be left out.
    /// </summary>
    public ContinualObjectiveProcessor(
        IContinualObjectiveStore store,
        ContinualObjectiveStateMachine stateMachine,
        IContinualObjectiveAcceptanceService acceptance,
        IContinualObjectiveExecutorRegistry executors,
        IContinualObjectiveActivitySink activity,
        IContinualObjectiveTextSanitizer sanitizer,
        IContinualObjectiveContinuationPromptBuilder prompts,
        IContinualObjectiveExecutionControl executionControl,
        TimeProvider timeProvider,
        ContinualObjectiveOptions options,
        SydeTor.Abstractions.Budgets.IMissionBudgetLedger? budgets = null,
        ILogger<ContinualObjectiveProcessor>? logger = null)
    {
        _store = store;
        _stateMachine = stateMachine;
        _acceptance = acceptance;
        _executors = executors;
        _activity = activity;
        _sanitizer = sanitizer;
        _prompts = prompts;
        _executionControl = executionControl;
        _time = timeProvider;
        _options = options;
        _budgets = budgets;
        _logger = logger!;
    }

    /// <summary>
    /// Refunds only authorized reservations that were never assigned a
    /// dispatch. Allocation reservations are retained.
    /// </summary>
    private async Task ReleaseUndispatchedBudgetReservationsAsync(
        Guid objectiveId,
        string budgetReference,
        string partitionKey,
        CancellationToken ct)
    {
        // The partition key doubles as the budget profile id, so a key that does not parse as a
        // GUID, or a missing ledger, means no refund is attempted.
        if (_budgets is null || !Guid.TryParse(partitionKey, out var profile))
            return;
        // A budget reference unknown to the ledger reads as null, and there is then nothing to
        // release.
        var budget = await _budgets.ReadAsync(profile, budgetReference, ct);
        if (budget is null)
            return;
        // Only reservations for this objective that are still in the Reserved state are
        // considered; released or consumed ones are skipped.
        foreach (var reservation in budget.Reservations)
        {
            // The reservation names its mission by the objective id in text form.
            if (reservation.MissionId.ToString() != objectiveId.ToString() ||
                reservation.State != SydeTor.Abstractions.Budgets.MissionBudgetReservationState.Reserved)
            {
                continue;
            }
            // The ordinal "allocation:" prefix marks allocation reservations: an operation id such
            // as "allocation:1" stays reserved, while "tool:7" is refunded.
            if (reservation.OperationId.StartsWith("allocation:", StringComparison.Ordinal))
                continue;
            // An InvalidOperationException from one release is swallowed, so the loop goes on to
            // the remaining reservations and the caller's finally block does not throw.
            try { await _budgets.ReleaseUnusedAsync(profile, budgetReference, reservation.OperationId, ct); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Sanitizes the objective before storing it. The store decides whether to create a new row or
    /// join an existing one, and a Started activity is published for whichever snapshot comes back.
    /// </summary>
    public async Task<ContinualObjectiveSnapshot> StartOrJoinAsync(ContinualObjectiveStart start, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(start);
        // A copy of the start record with cleaned text: plain objectives are capped at 16,000,
        // mission text has no cap, and the summary is capped at 300 with "Agent objective" as the
        // fallback.
        var sanitized = start with
        {
            ObjectiveText = _sanitizer.Sanitize(start.ObjectiveText, start.Mission is null ? 16_000 : int.MaxValue) ?? string.Empty,
            ObjectiveSummary = _sanitizer.Sanitize(start.ObjectiveSummary, 300) ?? "Agent objective"
        };
        var objective = await _store.CreateOrJoinAsync(sanitized, _time.GetUtcNow(), ct);
        await PublishAsync(objective, ContinualObjectiveActivityKind.Started,
            "Objective registered: " + objective.ObjectiveSummary, ct: ct);
        return objective;
    }

    /// <summary>
    /// Processes the due batch one objective at a time under a single owner id. The results keep
    /// the store's order, and a cancellation between objectives throws instead of returning a
    /// partial list.
    /// </summary>
    public async Task<IReadOnlyList<ContinualObjectiveProcessResult>> ProcessDueAsync(string ownerId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            throw new ArgumentException("A processor owner id is required.", nameof(ownerId));
        }
        // The batch is bounded by DueBatchSize and selected against the current clock time.
        var due = await _store.GetDueAsync(_time.GetUtcNow(), _options.DueBatchSize, ct);
        var results = new List<ContinualObjectiveProcessResult>(due.Count);
        foreach (var objective in due)
        {
            // Checked before each objective, so shutdown stops the batch between passes rather
            // than starting another claim.
            ct.ThrowIfCancellationRequested();
            results.Add(await ProcessAsync(objective.Id, ownerId, ct));
        }
        return results;
    }

    /// <summary>
    /// Claims one due objective for this owner and runs one bounded pass: reverification when a
    /// saved result awaits verification, otherwise one execution. A heartbeat keeps the lease and
    /// a watcher enforces the mission deadline while the pass runs.
    /// </summary>
    public async Task<ContinualObjectiveProcessResult> ProcessAsync(Guid objectiveId, string ownerId, CancellationToken ct = default)
    {
        // An owner id is required because it is written with the lease claim below.
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            throw new ArgumentException("A processor owner id is required.", nameof(ownerId));
        }
        var objective = await _store.GetAsync(objectiveId, ct);
        // A missing objective is reported as Busy with no status and an explanatory detail, rather
        // than as an error.
        if (objective is null)
        {
            return Result(objectiveId, ContinualObjectiveProcessDisposition.Busy, null, executed: false, reverified: false,
                "The objective does not exist.");
        }
        // Idle objectives are reported as Stopped without any claim being attempted.
        if (objective.Status == ContinualObjectiveStatus.Idle)
        {
            return Result(objectiveId, ContinualObjectiveProcessDisposition.Stopped, objective.Status, executed: false, reverified: false);
        }
        // The claim is conditioned on the version read above, so a concurrent writer that changed
        // the row makes it return null, and this pass backs off as Busy.
        var lease = await _store.TryClaimAsync(
            objectiveId, objective.Version, ownerId, _time.GetUtcNow(), _stateMachine.NewLeaseExpiry(), ct);
        if (lease is null)
        {
            return Result(objectiveId, ContinualObjectiveProcessDisposition.Busy, objective.Status, executed: false, reverified: false);
        }
        // The claim bumps the attempt and version, so the run works from the claimed row.
        var claimed = await _store.GetAsync(objectiveId, ct) ?? objective;
        // The pass type is decided from the snapshot read before the claim: reverify when the
        // status is VerificationPending or a verification candidate is pending, otherwise execute.
        var reverify = objective.Status == ContinualObjectiveStatus.VerificationPending || objective.VerificationCandidatePending;
        // Linked to the caller's token so shutdown cancels the work, while the heartbeat, deadline
        // watcher and StopAsync can cancel this source on their own.
        using var execution = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // When the execution control refuses registration, the pass returns Busy before any
        // heartbeat, watcher or work starts.
        if (!_executionControl.TryRegister(objectiveId, execution))
        {
            return Result(objectiveId, ContinualObjectiveProcessDisposition.Busy, claimed.Status, executed: false, reverified: false);
        }
        // The heartbeat and deadline watcher start here and run alongside the work; both report
        // through shared state objects and cancel the same source.
        var heartbeat = new HeartbeatState();
        var deadline = new DeadlineState();
        var heartbeatTask = RunHeartbeatAsync(claimed, lease.Token, execution, heartbeat);
        var deadlineTask = WatchDeadlineAsync(objectiveId, execution, deadline);
        try
        {
            // A ReverifyAsync pass may still fall through to ExecuteAsync when nothing was
            // retained and no effects are possible.
            return reverify
                ? await ReverifyAsync(claimed, lease.Token, execution.Token)
                : await ExecuteAsync(claimed, lease.Token, execution.Token);
        }
        catch (ContinualObjectiveLeaseLostException)
        {
            // The result takes its disposition and status from the latest stored row; the flags
            // record which kind of pass was cut short.
            return await LeaseLostOrStoppedAsync(objectiveId, executed: !reverify, reverified: reverify);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The run was cut short by this process, not by shutdown: a passed deadline or a
            // vanished budget ends it, a lost lease or a stop leaves the durable state as it is.
            if (deadline.Expired || deadline.Fault is not null)
            {
                // Uses CancellationToken.None because the execution token is already cancelled at
                // this point, and the terminal transition still has to be written.
                return await ApplyTerminalErrorAsync(
                    claimed,
                    lease.Token,
                    deadline.Fault ?? "The mission deadline passed before the work finished.",
                    executed: !reverify,
                    CancellationToken.None);
            }
            // Cancellation from a lost lease, a stop or a reason not recorded by the watcher
            // leaves the stored state untouched and only reports it.
            return await LeaseLostOrStoppedAsync(objectiveId, executed: !reverify, reverified: reverify);
        }
        finally
        {
            // Cancelling first ends the heartbeat and deadline loops, so awaiting them below
            // cannot hang after the work returns.
            await execution.CancelAsync();
            // Both loops end by cancellation, so an OperationCanceledException here is expected
            // and dropped.
            try { await Task.WhenAll(heartbeatTask, deadlineTask); }
            catch (OperationCanceledException) { }
            // The source is released only after both loops have stopped, so nothing can cancel it
            // after it is disposed.
            _executionControl.Release(objectiveId, execution);
            // Only missions with a non-empty budget reference get the refund;
            // CancellationToken.None lets it run even during shutdown.
            if (claimed.Mission?.BudgetReference is { Length: > 0 } budgetReference)
            {
                await ReleaseUndispatchedBudgetReservationsAsync(
                    objectiveId, budgetReference, claimed.PartitionKey, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Cancels any running pass in this process first, then loops: returns false for a missing or
    /// terminal objective, true when it is already Idle or the stop is stored. For example, a
    /// heartbeat write that bumps the version between the read and TryStopAsync makes the stop fail
    /// once, and the next round rereads and retries.
    /// </summary>
    public async Task<bool> StopAsync(Guid objectiveId, string reason = "Stopped by the user.", CancellationToken ct = default)
    {
        _executionControl.Cancel(objectiveId);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var objective = await _store.GetAsync(objectiveId, ct);
            if (objective is null)
            {
                return false;
            }
            if (objective.Status == ContinualObjectiveStatus.Idle)
            {
                return true;
            }
            if (ContinualObjectiveStateMachine.IsTerminal(objective.Status))
            {
                return false;
            }

            // Sanitized to 2,000, with the default wording as the fallback when sanitizing yields
            // null.
            var safeReason = _sanitizer.Sanitize(reason, 2000) ?? "Stopped by the user.";
            // The stop is conditioned on the version just read, so a false result means another
            // write came in first, not that stopping is impossible.
            if (await _store.TryStopAsync(objectiveId, objective.Version, safeReason, _time.GetUtcNow(), ct))
            {
                // Publishes against the snapshot read before the stop was stored.
                await PublishAsync(objective, ContinualObjectiveActivityKind.Stopped, safeReason, ct: ct);
                return true;
            }
            // Yields before rereading so the retry loop does not spin synchronously against the
            // store.
            await Task.Yield();
        }
    }

    /// <summary>
    /// True when a dispatched, successful receipt may have affected task
    /// resources.
    /// </summary>
    private static bool HasSucceededEffectReceipt(ContinualObjectiveSnapshot objective) =>
        objective.Receipts.Any(r =>
            r.WasDispatched && !r.IsError &&
            ContinualSideEffects.MayAffectTaskResources(r.SideEffect));

    /// <summary>
    /// Wraps ReverifyCoreAsync so that a failing checker becomes a retryable
    /// VerificationUnavailable hold that keeps the candidate and receipts, while unknown commits
    /// and cancellation still propagate.
    /// </summary>
    private async Task<ContinualObjectiveProcessResult> ReverifyAsync(
        ContinualObjectiveSnapshot objective,
        string leaseToken,
        CancellationToken ct)
    {
        try
        {
            return await ReverifyCoreAsync(objective, leaseToken, ct);
        }
        catch (ContinualVerificationCommitUnknownException)
        {
            // The host may have committed private verification evidence even
            // though its process did not receive completion acknowledgement.
            // Never replace that unobserved outcome with a guessed transition.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Process shutdown is not evidence that an external verifier failed.
            throw;
        }
        catch (Exception verificationFailure)
        {
            // A crashed checker or unreadable verification environment is not a
            // verdict about the work. Keep the candidate/receipts and retry with
            // backoff; never route it through the executor repair interpreter.
            var errorMessage = _sanitizer.Sanitize(verificationFailure.Message, 4000) ??
                               "Verification failed.";
            // Rereads because the core may have written receipts or state before it failed; the
            // passed snapshot is the fallback when the row is gone.
            var fresh = await _store.GetAsync(objective.Id, ct);
            var retained = fresh ?? objective;
            // EvaluationUnavailable marks the verdict as "no judgement reached", and the
            // transition it produces carries the NextAttemptAtUtc reported below.
            var unavailableTransition = _stateMachine.FromVerdict(
                retained,
                retained.LastOutput ?? string.Empty,
                new ContinualAcceptanceVerdict(
                    ContinualAcceptanceOutcome.VerificationUnavailable,
                    errorMessage + " Verification will be retried without repeating execution.")
                {
                    EvaluationUnavailable = true
                });
            // The expected candidate is pinned from the retained row when checkpoints are required
            // or the candidate needs correction provenance.
            if (_acceptance.RequiresExecutionCheckpoint ||
                ContinualVerificationCandidatePolicy.RequiresCorrectionProvenance(
                    retained.VerificationCandidate))
            {
                unavailableTransition = unavailableTransition with
                {
                    ExpectedVerificationCandidate =
                        ContinualVerificationCandidatePolicy.Expect(retained)
                };
            }
            // A rejected write is reported as a lost lease or stop, flagged as a reverification.
            if (!await _store.ApplyTransitionAsync(objective.Id, leaseToken, unavailableTransition, ct))
                return await LeaseLostOrStoppedAsync(objective.Id, false, true);
            // The retry time is formatted with the "u" universal sortable pattern.
            await PublishAsync(retained, ContinualObjectiveActivityKind.Error,
                $"Verification could not run; it will be retried after {unavailableTransition.NextAttemptAtUtc:u}.",
                errorMessage, ct: ct);
            // Reported as Processed with the failure message as detail, although no verdict was
            // reached.
            return Result(
                objective.Id,
                ContinualObjectiveProcessDisposition.Processed,
                unavailableTransition.Status,
                executed: false,
                reverified: true,
                errorMessage);
        }
    }

    /// <summary>
    /// Chooses one of three paths: hold without evaluating when effects may exist but the retained
    /// candidate does not match, re-execute when nothing was retained and nothing can have taken
    /// effect, or evaluate the stored output and apply the resulting transition.
    /// </summary>
    private async Task<ContinualObjectiveProcessResult> ReverifyCoreAsync(
        ContinualObjectiveSnapshot objective,
        string leaseToken,
        CancellationToken ct)
    {
        // A retained candidate is recovery state, not proof by mere
        // presence. When effects may exist but the candidate is missing or
        // changed, hold instead of repeating execution.
        if ((_acceptance.RequiresRetainedVerificationCandidate ||
             (_acceptance.RequiresExecutionCheckpoint && objective.VerificationCandidate is not null)) &&
            !ContinualVerificationCandidatePolicy.RequiresCorrectionProvenance(objective.VerificationCandidate) &&
            (objective.HasPossibleSideEffects || HasSucceededEffectReceipt(objective)) &&
            !ContinualVerificationCandidatePolicy.Matches(
                objective,
                objective.LastOutput ?? string.Empty))
        {
            // The held transition pins the expected candidate so that a later reconciliation
            // compares against this objective's state.
            var heldTransition = _stateMachine.FromVerdict(
                objective,
                objective.LastOutput ?? string.Empty,
                new ContinualAcceptanceVerdict(
                    ContinualAcceptanceOutcome.VerificationUnavailable,
                    "The retained candidate is missing or changed. Reconcile existing effects without repeating execution.")
                {
                    EvaluationUnavailable = true
                }) with
            {
                ExpectedVerificationCandidate = ContinualVerificationCandidatePolicy.Expect(objective)
            };
            // A rejected write here reports both flags as false, since no evaluation ran.
            if (!await _store.ApplyTransitionAsync(objective.Id, leaseToken, heldTransition, ct))
            {
                return await LeaseLostOrStoppedAsync(objective.Id);
            }
            await PublishTransitionAsync(objective, heldTransition, ct);
            // reverified is false because the candidate was never evaluated.
            return Result(
                objective.Id,
                ContinualObjectiveProcessDisposition.Processed,
                heldTransition.Status,
                executed: false,
                reverified: false,
                heldTransition.LastFailure);
        }

        // Nothing was retained and nothing may have taken effect yet, so the
        // objective can simply run again.
        if (_acceptance.RequiresRetainedVerificationCandidate &&
            objective.VerificationCandidate is null &&
            !objective.HasPossibleSideEffects &&
            !HasSucceededEffectReceipt(objective))
        {
            // The result from this path reports executed as true and reverified as false, even
            // though the pass began as a reverification.
            return await ExecuteAsync(objective, leaseToken, ct);
        }

        // Evaluates the stored last output and receipts; a Delivered mission verdict may then be
        // downgraded to Retry by the executor's evidence check.
        var verdict = await _acceptance.EvaluateAsync(ToAcceptanceRequest(objective), ct);
        verdict = await ValidateCurrentEvidenceAsync(objective, verdict, ct);
        // The stored last output, not fresh output, is what the transition records.
        var transition = _stateMachine.FromVerdict(objective, objective.LastOutput ?? string.Empty, verdict);

        // The expected candidate is pinned when checkpoints are required, when correction
        // provenance is needed, on a local result-contract hold, or on an audit hold while a
        // candidate exists.
        if (_acceptance.RequiresExecutionCheckpoint ||
            ContinualVerificationCandidatePolicy.RequiresCorrectionProvenance(
                objective.VerificationCandidate) ||
            verdict.Outcome == ContinualAcceptanceOutcome.LocalResultContractHold ||
            (objective.VerificationCandidate is not null &&
             verdict.Outcome is ContinualAcceptanceOutcome.ClosedAuditHold
                 or ContinualAcceptanceOutcome.AuditClosureUnknownHold))
        {
            transition = transition with
            {
                ExpectedVerificationCandidate =
                    ContinualVerificationCandidatePolicy.Expect(objective)
            };
        }
        // A verdict carrying a host completion receipts digest replaces any expectation set above,
        // so the candidate is matched together with those receipts.
        if (verdict.HostCompletionReceiptsSha256 is { } hostReceipts)
        {
            transition = transition with
            {
                ExpectedVerificationCandidate =
                    ContinualVerificationCandidatePolicy.Expect(objective, hostReceipts)
            };
        }

        // A rejected write means the lease or the objective changed under this pass, so only the
        // stored state is reported.
        if (!await _store.ApplyTransitionAsync(objective.Id, leaseToken, transition, ct))
        {
            return await LeaseLostOrStoppedAsync(objective.Id, reverified: true);
        }
        await PublishTransitionAsync(objective, transition, ct);
        return Result(
            objective.Id,
            ContinualObjectiveProcessDisposition.Processed,
            transition.Status,
            executed: false,
            reverified: true,
            transition.LastFailure);
    }

    /// <summary>
    /// Runs one executor turn: guard checks, execution with a durable reporter, checkpointing the
    /// candidate, picking or computing a verdict, then one transition. Any exception other than an
    /// unknown commit or cancellation becomes a retryable error.
    /// </summary>
    private async Task<ContinualObjectiveProcessResult> ExecuteAsync(ContinualObjectiveSnapshot objective, string leaseToken, CancellationToken ct)
    {
        // Refuses before the executor runs when checkpoints are required but the store cannot
        // retain candidates, and ends the objective as a terminal error.
        if (_acceptance.RequiresExecutionCheckpoint && !_store.SupportsRetainedVerificationCandidates)
        {
            return await ApplyTerminalErrorAsync(
                objective,
                leaseToken,
                "This host cannot durably checkpoint its verification candidate; execution was not started.",
                executed: false,
                ct);
        }
        // An unregistered executor key becomes an ordinary retryable error, not a terminal one, so
        // a later registration can still pick the objective up.
        var executor = _executors.Get(objective.ExecutorKey);
        if (executor is null)
        {
            return await ApplyErrorAsync(objective, leaseToken,
                $"No continual executor is registered for '{objective.ExecutorKey}'.", executed: false, ct);
        }

        try
        {
            // Bound to this snapshot and lease token; receipts for any other objective or attempt
            // are rejected by the reporter.
            var executionReporter = new DurableExecutionReporter(
                objective, leaseToken, _store, _activity, _sanitizer, _time);

            // The request carries the continuation prompt built from the claimed snapshot together
            // with the lease token.
            var result = await executor.ExecuteAsync(
                new ContinualObjectiveExecutionRequest(
                    objective,
                    _prompts.Build(objective),
                    leaseToken),
                executionReporter,
                ct);

            // An errored turn skips verification: a terminal failure ends the objective, otherwise
            // the error is scheduled, with attention requested when the executor asks for it.
            if (result.TurnErrored)
            {
                if (result.FailureIsTerminal)
                {
                    return await ApplyTerminalErrorAsync(
                        objective,
                        leaseToken,
                        result.Error ?? "The continual executor reported a terminal error.",
                        executed: true,
                        ct);
                }
                return await ApplyErrorAsync(
                    objective,
                    leaseToken,
                    result.Error ?? "The continual executor reported an error.",
                    executed: true,
                    ct,
                    requiresAttention: result.FailureRequiresAttention);
            }

            // Rereads so that receipts and progress written during the turn are visible to the
            // checkpoint and verdict steps.
            var current = await _store.GetAsync(objective.Id, ct);
            var effective = current ?? objective;
            // Final output is capped at 24,000 and becomes an empty string when sanitizing yields
            // null.
            var finalOutput = _sanitizer.Sanitize(result.FinalOutput, 24000) ?? string.Empty;
            // Missions and checkpoint-requiring acceptance save the output as the verification
            // candidate before judging it, so a crash after this point can reverify instead of
            // re-executing.
            if (effective.Mission is not null || _acceptance.RequiresExecutionCheckpoint)
            {
                if (!await _store.SaveVerificationCandidateAsync(
                    objective.Id,
                    leaseToken,
                    finalOutput,
                    _time.GetUtcNow(),
                    ct))
                {
                    // A false save means this pass no longer owns the objective.
                    throw new ContinualObjectiveLeaseLostException(objective.Id);
                }
                // Reads the row back so that the saved candidate can be checked against the output
                // actually produced.
                current = await _store.GetAsync(objective.Id, ct);
                effective = current ?? effective;
                // When the read-back candidate does not match this output, the pass holds instead
                // of judging unconfirmed state.
                if (_acceptance.RequiresExecutionCheckpoint &&
                    !ContinualVerificationCandidatePolicy.Matches(effective, finalOutput))
                {
                    var heldTransition = _stateMachine.FromVerdict(
                        effective,
                        finalOutput,
                        new ContinualAcceptanceVerdict(
                            ContinualAcceptanceOutcome.VerificationUnavailable,
                            "The retained candidate readback is missing or changed. Reconcile existing effects without repeating execution.")
                        {
                            EvaluationUnavailable = true
                        });
                    var heldSaved = await _store.ApplyTransitionAsync(
                        objective.Id,
                        leaseToken,
                        heldTransition,
                        ct);
                    // A rejected hold is reported as LeaseLost directly, and no activity is
                    // published on this path.
                    return Result(
                        objective.Id,
                        heldSaved
                            ? ContinualObjectiveProcessDisposition.Processed
                            : ContinualObjectiveProcessDisposition.LeaseLost,
                        heldTransition.Status,
                        executed: true,
                        reverified: false,
                        heldTransition.LastFailure);
                }
            }
            // Only missions check whether the final output is a routine confirmation request.
            var routineConfirmation = effective.Mission is not null &&
                MissionInterruptionPolicy.IsRoutineConfirmation(finalOutput);

            if (routineConfirmation)
            {
                // Records a synthetic read-only receipt after the last event sequence; for attempt
                // 3 its call id is "confirmation:3", and its result text explains why work
                // continues without renewed authority.
                await executionReporter.ToolCompletedAsync(
                    new ContinualToolReceipt(
                        objective.Id,
                        objective.AttemptCount,
                        effective.LastEventSequence + 1,
                        $"confirmation:{objective.AttemptCount}",
                        "host.mission.unnecessary-confirmation",
                        ContinualToolReceiptState.Completed,
                        ContinualSideEffectClass.ReadOnly,
                        null,
                        "source=model-final; reason=unnecessary-authority-renewal; recovery=continue-authorized-work",
                        true,
                        _time.GetUtcNow(),
                        _time.GetUtcNow(),
                        null,
                        null,
                        null),
                    ct);
                // Rereads so that the transition sees the synthetic receipt.
                effective = await _store.GetAsync(objective.Id, ct) ?? effective;
            }

            // The verdict is picked in order: awaiting owned work gives Retry, a routine
            // confirmation gives Retry, and executor-verified completion of a non-mission
            // objective without the retained-candidate requirement gives Delivered. Any other case
            // calls the acceptance service, with the fresh final output overriding the stored one.
            var verdict = result.AwaitingOwnedWork
                ? new ContinualAcceptanceVerdict(
                    ContinualAcceptanceOutcome.Retry,
                    "Waiting for owned child evidence.")
                : routineConfirmation
                    ? new ContinualAcceptanceVerdict(
                        ContinualAcceptanceOutcome.Retry,
                        "Routine work requires no renewed confirmation.")
                : result.CompletionVerifiedByExecutor &&
                  effective.Mission is null &&
                  !_acceptance.RequiresRetainedVerificationCandidate
                    ? ContinualAcceptanceVerdict.Delivered
                    : await _acceptance.EvaluateAsync(
                        ToAcceptanceRequest(effective) with { FinalOutput = finalOutput },
                        ct);
            // Applies the executor's own evidence check, which only ever turns a Delivered mission
            // verdict into Retry.
            verdict = await ValidateCurrentEvidenceAsync(effective, verdict, ct);
            var transition = _stateMachine.FromVerdict(effective, finalOutput, verdict);
            // For non-mission work waiting on owned children with verified host progress, a plain
            // Retry that scheduled a retry or asked for attention becomes an immediate retry, with
            // the no-progress count reset and continuation feedback.
            if (result.VerifiedHostProgress &&
                result.AwaitingOwnedWork &&
                effective.Mission is null &&
                !_acceptance.RequiresRetainedVerificationCandidate &&
                verdict.Outcome == ContinualAcceptanceOutcome.Retry &&
                !verdict.EvaluationUnavailable &&
                transition.Status is ContinualObjectiveStatus.RetryScheduled or ContinualObjectiveStatus.AttentionRequired)
            {
                transition = transition with
                {
                    Status = ContinualObjectiveStatus.RetryScheduled,
                    ConsecutiveNoProgress = 0,
                    NextAttemptAtUtc = _time.GetUtcNow(),
                    LastFailure = null,
                    ContinuationFeedback =
                        "Verified host progress was saved. Continue this same objective from its retained result without replaying actions."
                };
            }
            // Pins the expected candidate from the current row; a host receipts digest below
            // replaces this pin.
            if (_acceptance.RequiresExecutionCheckpoint)
                transition = transition with
                {
                    ExpectedVerificationCandidate =
                        ContinualVerificationCandidatePolicy.Expect(effective)
                };
            if (verdict.HostCompletionReceiptsSha256 is { } hostReceipts)
                transition = transition with
                {
                    ExpectedVerificationCandidate =
                        ContinualVerificationCandidatePolicy.Expect(effective, hostReceipts)
                };

            // A rejected write reports the stored state with executed set to true.
            if (!await _store.ApplyTransitionAsync(objective.Id, leaseToken, transition, ct))
            {
                return await LeaseLostOrStoppedAsync(objective.Id, executed: true);
            }
            // Publishes against the reread snapshot, so the activity carries its current fields.
            await PublishTransitionAsync(effective, transition, ct);
            return Result(objective.Id, ContinualObjectiveProcessDisposition.Processed, transition.Status,
                executed: true, reverified: false, transition.LastFailure);
        }
        catch (ContinualVerificationCommitUnknownException)
        {
            // An unknown commit is not an execution failure; it propagates unchanged so that no
            // guessed transition covers it.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so that ProcessAsync can tell a deadline or stop apart from
            // shutdown.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure from the executor, store or evaluator is stored as a retryable
            // error.
            return await ApplyErrorAsync(objective, leaseToken, exception.Message, executed: true, ct);
        }
    }

    /// <summary>
    /// Stores a retryable error. When the retained-candidate requirement applies and effects may
    /// exist, the error becomes a VerificationUnavailable hold instead, so execution is not
    /// repeated blindly.
    /// </summary>
    private async Task<ContinualObjectiveProcessResult> ApplyErrorAsync(
        ContinualObjectiveSnapshot objective,
        string leaseToken,
        string error,
        bool executed,
        CancellationToken ct,
        bool requiresAttention = false)
    {
        // Error text is capped at 4,000, with a generic fallback.
        var safeError = _sanitizer.Sanitize(error, 4000) ?? "Continual execution failed.";
        // Rereads so that the choice between a hold and a turn error sees receipts written during
        // the failed turn.
        var current = await _store.GetAsync(objective.Id, ct);
        var effective = current ?? objective;
        var transition = _acceptance.RequiresRetainedVerificationCandidate &&
            (effective.HasPossibleSideEffects || HasSucceededEffectReceipt(effective))
            ? _stateMachine.FromVerdict(
                effective,
                effective.LastOutput ?? string.Empty,
                new ContinualAcceptanceVerdict(
                    ContinualAcceptanceOutcome.VerificationUnavailable,
                    safeError + " Reconcile existing effects without repeating execution.")
                {
                    EvaluationUnavailable = true
                })
            : _stateMachine.FromTurnError(
                effective,
                safeError,
                requiresAttention);
        // A rejected write reports the stored state with the caller's executed flag.
        if (!await _store.ApplyTransitionAsync(objective.Id, leaseToken, transition, ct))
        {
            return await LeaseLostOrStoppedAsync(objective.Id, executed);
        }
        // The activity text depends only on requiresAttention, and the sanitized error is carried
        // as detail.
        await PublishAsync(
            effective,
            ContinualObjectiveActivityKind.Error,
            requiresAttention
                ? $"Objective needs attention before it can continue; it will try again after {transition.NextAttemptAtUtc:u}."
                : "Objective remains scheduled after an execution error.",
            detail: safeError,
            ct: ct);
        return Result(objective.Id, ContinualObjectiveProcessDisposition.Processed, transition.Status, executed,
            reverified: false, safeError);
    }

    /// <summary>
    /// Provider-reported terminal refusal/policy failure. Automatic retries
    /// would only spend money and reproduce the same terminal state, so durable
    /// autonomous ownership ends here too.
    /// </summary>
    private async Task<ContinualObjectiveProcessResult> ApplyTerminalErrorAsync(
        ContinualObjectiveSnapshot objective,
        string leaseToken,
        string error,
        bool executed,
        CancellationToken ct)
    {
        // Same 4,000 cap and fallback as the retryable path.
        var safeError = _sanitizer.Sanitize(error, 4000) ?? "Continual execution failed.";
        var current = await _store.GetAsync(objective.Id, ct);
        var effective = current ?? objective;
        // The terminal transition is built from the reread row, not the caller's snapshot.
        var transition = _stateMachine.FromTerminalError(effective, safeError);
        // A rejected write is reported instead of stored.
        if (!await _store.ApplyTransitionAsync(objective.Id, leaseToken, transition, ct))
        {
            return await LeaseLostOrStoppedAsync(objective.Id, executed);
        }
        await PublishAsync(
            effective,
            ContinualObjectiveActivityKind.Error,
            "Objective ended after a terminal execution error.",
            detail: safeError,
            ct: ct);
        return Result(objective.Id, ContinualObjectiveProcessDisposition.Processed,
            transition.Status, executed, reverified: false, safeError);
    }

    /// <summary>
    /// Upper bound on the watcher's sleep; a deadline 0.5 seconds away is slept for 0.5 seconds,
    /// one 10 seconds away for 2 seconds before rechecking.
    /// </summary>
    internal static readonly TimeSpan DeadlineRefreshInterval =
        TimeSpan.FromSeconds(2);

    /// <summary>
    /// Written by the watcher and read by ProcessAsync after cancellation; the volatile fields make
    /// the flags visible across threads.
    /// </summary>
    private sealed class DeadlineState
    {
        public volatile bool Expired;
        public volatile string? Fault;
    }

    /// <summary>
    /// Rereads the objective and any current budget scope until cancelled, cancels the run when the
    /// earlier of the mission and budget deadlines passes, and cancels with a fault when the budget
    /// disappears.
    /// </summary>
    private async Task WatchDeadlineAsync(
        Guid id,
        CancellationTokenSource cancellation,
        DeadlineState state)
    {
        // Kept across iterations so that a failed refresh still enforces the last known deadline.
        DateTimeOffset? effectiveDeadline = null;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    var fresh = await _store.GetAsync(id, cancellation.Token);
                    // The mission deadline is null for non-missions or a missing row, and the
                    // budget deadline can still apply then.
                    var deadline = fresh?.Mission?.DeadlineUtc;
                    // When a budget execution scope is current, its ledger entry is read on every
                    // refresh.
                    if (SydeTor.Abstractions.Budgets.MissionBudgetExecutionScope.Current is { } budgetScope)
                    {
                        if (await budgetScope.Ledger.ReadAsync(
                                budgetScope.ProfileId,
                                budgetScope.Reference,
                                cancellation.Token) is not { } reservation)
                        {
                            // A vanished authority cannot be process-managed
                            // soon enough. Stop instead of continuing blind.
                            state.Fault =
                                "The mission budget disappeared during execution; the run was stopped.";
                            // Sets the fault before cancelling so that ProcessAsync finds the
                            // reason once it observes the cancellation.
                            await cancellation.CancelAsync();
                            return;
                        }
                        // The earlier deadline wins; a mission deadline of 12:00 and a budget
                        // deadline of 11:30 give 11:30.
                        if (reservation.Limits.DeadlineUtc is { } reservationDeadline &&
                            (deadline is null || reservationDeadline < deadline))
                        {
                            deadline = reservationDeadline;
                        }
                    }
                    effectiveDeadline = deadline;
                }
                catch (Exception exception) when (!cancellation.IsCancellationRequested)
                {
                    // Refresh failures only log the exception type and keep the previous deadline;
                    // a failure caused by cancellation falls through to the outer handler instead.
                    _logger?.LogWarning(
                        "Deadline watch for objective {ObjectiveId} could not refresh ({ErrorType}); keeping the last known deadline.",
                        id, exception.GetType().Name);
                }

                var now = _time.GetUtcNow();
                // A deadline equal to now counts as passed.
                if (effectiveDeadline is { } limit && limit <= now)
                {
                    state.Expired = true;
                    await cancellation.CancelAsync();
                    return;
                }
                // Sleeps for whichever is shorter, the time left or the refresh interval, using
                // the injected clock so that tests can advance time.
                await Task.Delay(
                    effectiveDeadline is { } current
                        ? current - now < DeadlineRefreshInterval
                            ? current - now
                            : DeadlineRefreshInterval
                        : DeadlineRefreshInterval,
                    _time,
                    cancellation.Token);
            }
        }
        catch when (cancellation.IsCancellationRequested)
        {
            // The supervisor resolves the returned result on its normal path.
        }
    }

    /// <summary>
    /// Renews the lease every HeartbeatInterval until the run is cancelled. On a failed renewal it
    /// inspects the stored row to decide whether to cancel the run and whether to flag a lost
    /// lease.
    /// </summary>
    private async Task RunHeartbeatAsync(
        ContinualObjectiveSnapshot objective,
        string leaseToken,
        CancellationTokenSource executionCancellation,
        HeartbeatState state)
    {
        while (!executionCancellation.IsCancellationRequested)
        {
            try
            {
                var now = _time.GetUtcNow();
                // Each renewal pushes expiry to now plus ExecutionLeaseDuration.
                var renewed = await _store.HeartbeatAsync(
                    objective.Id,
                    leaseToken,
                    now,
                    now + _options.ExecutionLeaseDuration,
                    executionCancellation.Token);
                // A refused renewal means the lease token no longer matches the stored row.
                if (!renewed)
                {
                    // Reads with CancellationToken.None so the inspection completes even when the
                    // run is being cancelled.
                    var current = await _store.GetAsync(objective.Id, CancellationToken.None);
                    if (current?.Status is ContinualObjectiveStatus.Stopped or ContinualObjectiveStatus.Failed)
                    {
                        // The durable stop remains authoritative. Its cancel
                        // signal stops useful work and releases this process.
                        await executionCancellation.CancelAsync();
                        break;
                    }
                    // A row whose lease was cleared but which is not Idle ends the loop without
                    // cancelling the run or flagging a lost lease.
                    if (current is not null && current.LeaseToken is null &&
                        current.Status is not ContinualObjectiveStatus.Idle)
                    {
                        break;
                    }
                    // Every other refused renewal, including a vanished row, counts as a lost
                    // lease and cancels the run.
                    state.LeaseLost = true;
                    await executionCancellation.CancelAsync();
                    break;
                }
                // Published only after a successful renewal; publishing failures other than
                // cancellation are swallowed inside PublishAsync.
                await PublishAsync(
                    objective,
                    ContinualObjectiveActivityKind.LeaseHeartbeat,
                    "Execution lease renewed.",
                    ct: executionCancellation.Token);
                // The injected clock drives the wait, and cancellation interrupts it.
                await Task.Delay(_options.HeartbeatInterval, _time, executionCancellation.Token);
            }
            catch (OperationCanceledException) when (executionCancellation.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Any non-cancellation failure, such as a store error during renewal, is treated
                // as a lost lease and cancels the run.
                state.LeaseLost = true;
                await executionCancellation.CancelAsync();
                return;
            }
        }
    }

    /// <summary>
    /// Flag set by the heartbeat loop whenever it cancels the run for a lost lease.
    /// </summary>
    private sealed class HeartbeatState
    {
        public volatile bool LeaseLost;
    }

    /// <summary>
    /// Reports a pass that could not write its result: Idle rows map to Busy, anything else
    /// (including a vanished row with a null status) maps to LeaseLost.
    /// </summary>
    private async Task<ContinualObjectiveProcessResult> LeaseLostOrStoppedAsync(Guid objectiveId, bool executed = false, bool reverified = false)
    {
        // CancellationToken.None lets this report run after the execution token has been
        // cancelled.
        var latest = await _store.GetAsync(objectiveId, CancellationToken.None);
        return Result(
            objectiveId,
            latest?.Status == ContinualObjectiveStatus.Idle
                ? ContinualObjectiveProcessDisposition.Busy
                : ContinualObjectiveProcessDisposition.LeaseLost,
            latest?.Status,
            executed,
            reverified);
    }

    /// <summary>
    /// Asks an inspector what work remains; cancellation, lost leases and unknown commits
    /// propagate, and any other failure yields null.
    /// </summary>
    private static async Task<string?> InspectRemainingWorkAsync(
        IContinualObjectiveRemainingWork inspector,
        ContinualObjectiveExecutionRequest request,
        CancellationToken ct)
    {
        try
        {
            return await inspector.InspectRemainingWorkAsync(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (ContinualObjectiveLeaseLostException)
        {
            throw;
        }
        catch (ContinualVerificationCommitUnknownException)
        {
            throw;
        }
        catch
        {
            // An inspection that cannot run yields no remaining-work answer.
            return null;
        }
    }

    /// <summary>
    /// Durably records what an executor actually reported. Every distinct
    /// receipt is written immediately.
    /// </summary>
    private sealed class DurableExecutionReporter : IContinualObjectiveExecutionReporter
    {
        /// <summary>
        /// Snapshot the reporter is bound to; its id and attempt count validate every receipt
        /// written through it.
        /// </summary>
        private readonly ContinualObjectiveSnapshot _objective;
        private readonly string _leaseToken;
        private readonly IContinualObjectiveStore _store;
        private readonly IContinualObjectiveActivitySink _activity;
        private readonly IContinualObjectiveTextSanitizer _sanitizer;
        private readonly TimeProvider _time;

        public DurableExecutionReporter(
            ContinualObjectiveSnapshot objective,
            string leaseToken,
            IContinualObjectiveStore store,
            IContinualObjectiveActivitySink activity,
            IContinualObjectiveTextSanitizer sanitizer,
            TimeProvider time)
        {
            _objective = objective;
            _leaseToken = leaseToken;
            _store = store;
            _activity = activity;
            _sanitizer = sanitizer;
            _time = time;
        }

        /// <summary>
        /// Forces the Started state, whatever state the incoming receipt carries.
        /// </summary>
        public Task ToolStartedAsync(ContinualToolReceipt receipt, CancellationToken ct = default)
            => WriteReceiptAsync(receipt with
            {
                State = ContinualToolReceiptState.Started
            }, ct);

        /// <summary>
        /// Forces the Completed state; the IsError flag is kept and decides the "failed" or
        /// "completed" wording.
        /// </summary>
        public Task ToolCompletedAsync(ContinualToolReceipt receipt, CancellationToken ct = default)
            => WriteReceiptAsync(receipt with
            {
                State = ContinualToolReceiptState.Completed
            }, ct);

        /// <summary>
        /// Records progress under the lease, then publishes it; status text is capped at 2,000 with
        /// "Working" as the fallback.
        /// </summary>
        public async Task ProgressAsync(
            long sequence,
            string toolName,
            string status,
            double? fraction = null,
            CancellationToken ct = default)
        {
            var safe = _sanitizer.Sanitize(status, 2000) ?? "Working";
            var owned = await _store.RecordProgressAsync(
                _objective.Id,
                _leaseToken,
                sequence,
                toolName,
                safe,
                _time.GetUtcNow(),
                ct);
            // A false write means the lease is gone, and throwing stops the executor from
            // continuing without ownership.
            if (!owned)
            {
                throw new ContinualObjectiveLeaseLostException(_objective.Id);
            }
            await PublishToolActivityAsync(
                ContinualObjectiveActivityKind.ToolProgress,
                safe,
                null,
                toolName,
                fraction,
                ct);
        }

        /// <summary>
        /// Validates, sanitizes and stores one receipt under the lease, adds digest evidence to
        /// completed mission receipts, then publishes a matching tool activity.
        /// </summary>
        private async Task WriteReceiptAsync(ContinualToolReceipt receipt, CancellationToken ct)
        {
            // A receipt from an earlier attempt (for example attempt 2 while the snapshot holds 3)
            // is rejected before anything is stored.
            if (receipt.ObjectiveId != _objective.Id || receipt.Attempt != _objective.AttemptCount)
            {
                throw new InvalidOperationException(
                    "A continual tool receipt must identify the active objective and attempt.");
            }
            // Input and result are sanitized without a length cap.
            var persisted = receipt with
            {
                InputJson = _sanitizer.Sanitize(receipt.InputJson, int.MaxValue),
                Result = _sanitizer.Sanitize(receipt.Result, int.MaxValue)
            };
            if (_objective.Mission is not null && persisted.State == ContinualToolReceiptState.Completed)
            {
                // A host tool's bytes are otherwise invisible to peer/host
                // verifiers; give its passage the same current-work identity
                // instead of depending only on a shell transcript.
                persisted = persisted with
                {
                    Evidence = new MissionReceiptEvidence(
                        MissionVerification.Digest(persisted.Result ?? ""),
                        $"host-tool:{persisted.ToolName}",
                        persisted.CompletedAtUtc ?? _time.GetUtcNow(),
                        _objective.PartitionKey,
                        "LocalOnly; retained with mission history",
                        persisted.Evidence?.RepositoryRevision,
                        persisted.Evidence?.ArchiveReference)
                };
            }
            // A rejected upsert means the lease is gone.
            if (!await _store.UpsertReceiptAsync(_objective.Id, _leaseToken, persisted, ct))
            {
                throw new ContinualObjectiveLeaseLostException(_objective.Id);
            }
            // Completed receipts publish ToolCompleted with "failed" or "completed" wording, and
            // Started receipts publish ToolStarted.
            await PublishToolActivityAsync(
                persisted.State != ContinualToolReceiptState.Started
                    ? ContinualObjectiveActivityKind.ToolCompleted
                    : ContinualObjectiveActivityKind.ToolStarted,
                persisted.State != ContinualToolReceiptState.Started
                    ? $"Tool {persisted.ToolName} {(persisted.IsError ? "failed" : "completed")}."
                    : $"Tool {persisted.ToolName} started.",
                persisted.ToolCallId,
                persisted.ToolName,
                null,
                ct);
        }

        /// <summary>
        /// Best-effort tool activity: description capped at 500, rethrows only cancellation of its
        /// own token, and swallows every other failure.
        /// </summary>
        private async Task PublishToolActivityAsync(
            ContinualObjectiveActivityKind kind,
            string description,
            string? toolCallId,
            string? toolName,
            double? fraction,
            CancellationToken ct)
        {
            try
            {
                await _activity.PublishAsync(
                    new ContinualObjectiveActivity(
                        _objective.Id,
                        _objective.PartitionKey,
                        _objective.Surface,
                        kind,
                        _sanitizer.Sanitize(description, 500) ?? description,
                        _time.GetUtcNow(),
                        ToolCallId: toolCallId,
                        ToolName: toolName,
                        Fraction: fraction),
                    ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Activity is a view over already-durable receipts. A failed
                // stream must not abort an otherwise valid continual run.
            }
        }
    }

    /// <summary>
    /// Passes through every verdict except a Delivered mission verdict whose executor also
    /// validates evidence; a non-null reason from that check replaces the verdict with Retry.
    /// </summary>
    private async Task<ContinualAcceptanceVerdict> ValidateCurrentEvidenceAsync(
        ContinualObjectiveSnapshot objective,
        ContinualAcceptanceVerdict verdict,
        CancellationToken ct)
    {
        if (verdict.Outcome != ContinualAcceptanceOutcome.Delivered ||
            objective.Mission is null ||
            _executors.Get(objective.ExecutorKey) is not IContinualObjectiveEvidenceValidator validator)
        {
            return verdict;
        }

        var reason = await validator.ValidateEvidenceAsync(objective, ct);
        if (reason is null)
        {
            return verdict;
        }

        // The replacement keeps the verification details but marks every criterion Inconclusive
        // with the same reason, so no criterion stays passed.
        return new ContinualAcceptanceVerdict(
            ContinualAcceptanceOutcome.Retry,
            reason)
        {
            Verification = verdict.Verification is null
                ? null
                : verdict.Verification with
                {
                    Criteria = verdict.Verification.Criteria
                        .Select(c => c with
                        {
                            Outcome = CriterionOutcome.Inconclusive,
                            Reason = reason
                        })
                        .ToArray()
                }
        };
    }

    /// <summary>
    /// For missions the criteria are appended one per line; "Ship X" with criteria "tests pass" and
    /// "docs" becomes "Ship X\nRequired success criteria:\ntests pass\ndocs".
    /// </summary>
    private ContinualAcceptanceRequest ToAcceptanceRequest(ContinualObjectiveSnapshot objective)
        => new(
            objective.Id,
            objective.Mission is null
                ? objective.ObjectiveText
                : objective.ObjectiveText + "\nRequired success criteria:\n" + string.Join("\n", objective.Mission.SuccessCriteria),
            objective.LastOutput ?? string.Empty,
            objective.Receipts,
            objective.HasPossibleSideEffects,
            objective.Provider,
            objective.Model)
        {
            Objective = objective
        };

    /// <summary>
    /// Publishes a StatusChanged activity with the new status as both text and "status" metadata,
    /// and the last failure as detail.
    /// </summary>
    private async Task PublishTransitionAsync(
        ContinualObjectiveSnapshot objective,
        ContinualObjectiveTransition transition,
        CancellationToken ct)
    {
        await PublishAsync(
            objective,
            ContinualObjectiveActivityKind.StatusChanged,
            $"Objective is {transition.Status}.",
            transition.LastFailure,
            new Dictionary<string, string>
            {
                ["status"] = transition.Status.ToString()
            },
            ct);
    }

    /// <summary>
    /// Best-effort activity publishing: description capped at 500 (the raw text is the fallback),
    /// detail at 2,000, and only cancellation of the given token propagates.
    /// </summary>
    private async Task PublishAsync(
        ContinualObjectiveSnapshot objective,
        ContinualObjectiveActivityKind kind,
        string description,
        string? detail = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        CancellationToken ct = default)
    {
        try
        {
            await _activity.PublishAsync(new ContinualObjectiveActivity(
                    objective.Id,
                    objective.PartitionKey,
                    objective.Surface,
                    kind,
                    _sanitizer.Sanitize(description, 500) ?? description,
                    _time.GetUtcNow(),
                    _sanitizer.Sanitize(detail, 2000),
                    Metadata: metadata),
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Consumer publication must not replace persisted objective state.
        }
    }

    /// <summary>
    /// Single factory for pass results, so every path fills the same fields in the same order.
    /// </summary>
    private static ContinualObjectiveProcessResult Result(
        Guid id,
        ContinualObjectiveProcessDisposition disposition,
        ContinualObjectiveStatus? status = null,
        bool executed = false,
        bool reverified = false,
        string? detail = null)
        => new(id, disposition, status, executed, reverified, detail);
}
