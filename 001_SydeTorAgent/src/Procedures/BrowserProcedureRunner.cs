/*
 * Runs one browser task as a durable agent session that can only observe the page, perform single
 * steps and verify the goal, and records the attempt as a procedure revision in an
 * IAgentProcedureStore. Before anything new is dispatched, RunAsync checks store history and the
 * browser binding for an earlier attempt whose outcome is uncertain. It resolves such an attempt
 * through task verification or through host-confirmed resumed actions. A Run object holds the
 * state that the tool handlers and the event loop share: the binding id, a stop status, the
 * timeout token source and the latest proof. Handlers signal a terminal page state by setting the
 * stop status and cancelling the budget, which RunAsync turns into a failed proof.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Computer;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.Tools;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// The injected session runner drives the agent loop, and each RunAsync call builds its own Run, so
/// per-call state is not kept on this class.
/// </summary>
public sealed class BrowserProcedureRunner(IDurableAgentSessionRunner runner)
{
    /// <summary>
    /// Verifier id stamped on a resolution that rests on resumed browser evidence rather than on a
    /// passing task verification; an outcome_inspected revision is continued only when it carries
    /// this id.
    /// </summary>
    const string ContinuedAttemptVerifier = "continued-browser-attempt-v1";
    IDurableAgentSessionRunner sessionRunner = runner;
    /// <summary>
    /// Web defaults use camelCase names, so StepInput serializes as /kind and /target, which are
    /// the JSON pointers AllowLiteral checks.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public sealed record EmptyInput;
    public sealed record StepInput(BrowserProcedureActionKind Kind, BrowserProcedureTarget? Target = null);
    /// <summary>
    /// Tool result of a step: Succeeded needs an outcome that is both successful and certain, and a
    /// step that was never dispatched counts as no physical action.
    /// </summary>
    public sealed record StepEvidence(BrowserProcedureStepResult Outcome)
        : IAgentProcedureEffectEvidence, IToolExecutionEvidence
    {
        public bool Succeeded => Outcome.Success && !Outcome.OutcomeUncertain;
        public bool NoPhysicalAction => !Outcome.Dispatched;
        public bool LocalProcessCompleted => false;
        public bool OutcomeUncertain => Outcome.OutcomeUncertain;
    }
    /// <summary>
    /// Turns a run's trace into a procedure candidate: each non-error receipt becomes one step with
    /// a deep copy of its arguments, so later changes to the receipt JSON don't alter the
    /// candidate.
    /// </summary>
    sealed class TraceCompiler : IAgentProcedurePlanner
    {
        public Task<AgentProcedureCandidate> CreateCandidateAsync(
            AgentProcedureContext context, AgentProcedureRunEvidence evidence,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new AgentProcedureCandidate(
                [.. evidence.Receipts.Where(receipt => !receipt.IsError).Select(receipt =>
                    new AgentProcedureStep(receipt.ToolId,
                        receipt.Arguments.DeepClone().AsObject(), []))]));
        }
    }
    /// <summary>
    /// Browser and history problems come back as a failed proof with a status rather than an
    /// exception; cancellation of ct is not caught here.
    /// </summary>
    public async Task<BrowserProcedureProof> RunAsync(
        BrowserProcedureSurfaceAccess browser, BrowserProcedureScope scope,
        AgentProcedureKey key, IAgentProcedureStore store, BrowserProcedureTask task,
        CancellationToken ct = default)
    {
        var running = new RunningTask(task, browser);
        var run = new Run(running);
        // Ties revisions to this task's binding material and scope, so a changed scope gives a
        // different hash and history recorded under another binding is not resumed.
        var bindingFingerprint = Hash(task.BindingMaterial + "\n" +
            JsonSerializer.Serialize(scope, Json));
        var prior = await store.GetAsync(key, ct).ConfigureAwait(false);
        // An unresolved uncertain attempt recorded under a different fingerprint blocks this run,
        // so a new attempt cannot start while that earlier outcome is unknown.
        if (prior?.ActiveRevisionId is null && prior?.Revisions.LastOrDefault() is { } failed
            && failed.FailureCode is "outcome_uncertain" or "effect_checkpoint_required")
        {
            if (failed.BindingFingerprint != bindingFingerprint)
                return new(false, "OutcomeUncertain");
        }
        var bound = await running.Browser.Bind(ct).ConfigureAwait(false);
        if (!bound.Success || bound.BindingId is null)
        {
            // Bind failures other than OutcomeUncertain are returned as they are; an uncertain
            // bind is settled by checking whether the task goal already holds.
            if (bound.Status != "OutcomeUncertain") return new(false, bound.Status);
            var late = await task.Verify(ct).ConfigureAwait(false);
            if (!late.Succeeded) return new(false, "OutcomeUncertain");
            // History is read again after verification, and the uncertainty is resolved only when
            // no revision is active and the latest one has this run's fingerprint.
            var checkpoint = await store.GetAsync(key, ct).ConfigureAwait(false);
            if (checkpoint is not null && checkpoint.ActiveRevisionId is null &&
                checkpoint.Revisions.LastOrDefault()?.BindingFingerprint == bindingFingerprint)
                await AgentProcedureRuntime.ResolveUncertaintyAsync(
                    store, key, checkpoint.Version, running.Verification(), ct);
            // A failed bind may still carry a binding id, which is completed before the verified
            // proof is returned.
            if (bound.BindingId is not null)
                await running.Browser.Complete(bound.BindingId, ct);
            return late;
        }
        run.bindingId = bound.BindingId;
        var observation = bound.Observation ??
            await running.Browser.Observe(run.bindingId, ct).ConfigureAwait(false);
        // OutcomeUncertain is let through here so the recovery checks below still run; the
        // observation check after them rejects it.
        if (running.IsTerminal(observation.Status) && observation.Status != "OutcomeUncertain")
            return new(false, observation.Status);
        // Checking the goal first lets a task that is already done return without dispatching any
        // step.
        var loginVerified = await task.Verify(ct).ConfigureAwait(false);
        var currentHistory = await store.GetAsync(key, ct).ConfigureAwait(false);
        IReadOnlyList<BrowserProcedureConfirmedAction> confirmed = [];
        AgentProcedureRecovery? recovery = null;
        // Recovery applies only to the latest revision of an unresolved history with this
        // fingerprint, and an outcome_inspected revision qualifies only when
        // ContinuedAttemptVerifier produced it.
        if (currentHistory is { ActiveRevisionId: null } &&
            currentHistory.Revisions.LastOrDefault() is { } latest &&
            latest.FailureCode is "outcome_uncertain" or "effect_checkpoint_required" or
                "outcome_inspected"
            && latest.BindingFingerprint == bindingFingerprint &&
            (latest.FailureCode != "outcome_inspected" ||
                latest.Verification?.VerifierId == ContinuedAttemptVerifier))
        {
            // Continued needs a resumed binding with recovery evidence: a checkpoint revision must
            // be created between the evidence start and now, and an inspected revision must match
            // the receipt fingerprint; an outcome_uncertain revision is never continued.
            var continued = bound.Status == "Resumed" && bound.Recovery is { } evidence &&
                (latest.FailureCode == "effect_checkpoint_required"
                    ? latest.CreatedAt >= evidence.StartedAt &&
                      latest.CreatedAt <= DateTimeOffset.UtcNow
                    : latest.FailureCode == "outcome_inspected" &&
                      latest.Verification?.EvidenceHash == evidence.ReceiptFingerprint);
            if (!loginVerified.Succeeded && !continued) return new(false, "OutcomeUncertain");
            if (continued) confirmed = bound.Recovery!.Actions;
            // An inspected revision reuses its stored verification; otherwise a passing task
            // verification is preferred over the continued-attempt evidence.
            var resolved = latest.FailureCode == "outcome_inspected" ? latest.Verification :
                loginVerified.Succeeded ? running.Verification() :
                new AgentProcedureVerification(ContinuedAttemptVerifier, bound.Recovery!.ReceiptFingerprint,
                    DateTimeOffset.UtcNow);
            // Resolving writes to the store at the version that was read, and resolvedVersion is
            // advanced by one to match; an inspected revision is not resolved again and keeps its
            // version.
            var resolvedVersion = currentHistory.Version;
            if (latest.FailureCode != "outcome_inspected" &&
                !await AgentProcedureRuntime.ResolveUncertaintyAsync(
                    store, key, currentHistory.Version, resolved!, ct))
                return new(false, "OutcomeUncertain");
            if (latest.FailureCode != "outcome_inspected") resolvedVersion++;
            if (!continued && !loginVerified.Succeeded) return new(false, "OutcomeUncertain");
            // Confirmed actions become synthetic step receipts in the recovery, so the recorded
            // procedure includes steps done in the retained attempt.
            if (continued && !loginVerified.Succeeded)
                recovery = new AgentProcedureRecovery(resolvedVersion,
                    bindingFingerprint, resolved!,
                    [.. confirmed.Select(run.Receipt)]);
        }
        if (loginVerified.Succeeded) { await running.Browser.Complete(run.bindingId!, ct); return loginVerified; }
        if (running.IsTerminal(loginVerified.Status)) return loginVerified;
        if (observation.Status == "OutcomeUncertain") return new(false, observation.Status);
        // The budget links the caller's token with the task's hard timeout, and tool handlers also
        // cancel it to stop the session.
        run.budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            run.budget.CancelAfter(task.HardTimeout);
            run.stopped = null;
            // Stays the result until some verification runs, for example when the session ends
            // without a FinishedEvent.
            run.latestProof = new(false, task.LearningUnavailableStatus);
            // The step tool is the only one marked ExternalSend; observe and verify are read-only.
            run.tools =
            [
                ToolDescriptor.Create<EmptyInput, BrowserProcedureObservation>(
                    $"{task.ToolPrefix}.observe", task.OwnerId, task.ObserveDescription,
                    ToolCostClass.External, ToolSideEffect.ReadOnly,
                    run.Observe),
                ToolDescriptor.Create<StepInput, StepEvidence>(run.stepTool, task.OwnerId,
                    task.StepDescription, ToolCostClass.External, ToolSideEffect.ExternalSend,
                    run.Step),
                ToolDescriptor.Create<EmptyInput, BrowserProcedureProof>(
                    $"{task.ToolPrefix}.verify", task.OwnerId, task.VerifyDescription,
                    ToolCostClass.External, ToolSideEffect.ReadOnly,
                    run.Prove)
            ];
            // Each run gets a fresh conversation and a profile whose enabled tools are exactly
            // these three, and the procedure context routes policy checks and verification back to
            // this Run.
            var evidence = new AgentSession
            {
                ConversationId = Guid.NewGuid().ToString("N"), UserRequestAuthorized = true,
                Profile = new()
                {
                    Id = Guid.NewGuid(), Name = task.ProfileName,
                    EnabledToolIds = [.. run.tools.Select(t => t.ToolId)],
                    MaxIterations = task.MaxIterations, HardTimeout = task.HardTimeout,
                    SystemPrompt = task.SystemPrompt
                },
                Transcript = [], Tools = run.tools,
                ProcedureContext = new()
                {
                    Key = key, Store = store, Inputs = [], Planner = new TraceCompiler(),
                    Recovery = recovery,
                    BindingFingerprint = bindingFingerprint,
                    AllowTool = run.AllowTool,
                    AllowLiteral = run.AllowLiteral,
                    CheckPreconditionAsync = run.SafeToDispatch,
                    VerifyAsync = run.VerifyAsync,
                    FormatResult = run.FormatResult
                }
            };
            try
            {
                var request = task.Request;
                // Actions the host has already confirmed are listed in the request so the agent
                // continues from them.
                if (confirmed.Count > 0)
                    request += " Host-confirmed actions in this retained attempt (do not repeat): " +
                        JsonSerializer.Serialize(confirmed, Json);
                await foreach (var completed in sessionRunner.RunAsync(
                    evidence, request, DurableAgentSessionTurn.Create(evidence.ConversationId), run.budget.Token))
                {
                    // Step records a stop status without throwing, so it is acted on once the tool
                    // call completes: the budget is cancelled and the status becomes the failed
                    // proof.
                    if (completed is ToolCallCompletedEvent && run.stopped is not null)
                    { run.budget.Cancel(); run.latestProof = new(false, run.stopped); break; }
                    // An error ends the loop with whatever latestProof holds at that point.
                    if (completed is ErroredEvent)
                        break;
                    if (completed is FinishedEvent)
                    {
                        // On finish the goal is verified with retries, and only a passing proof
                        // accepts the procedure candidate.
                        var proof = await run.Verify(run.budget.Token);
                        run.latestProof = proof;
                        if (proof.Succeeded) await evidence.ProcedureContext.AcceptAsync(run.budget.Token);
                        else evidence.ProcedureContext.Reject();
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached on the hard timeout or when a handler stopped the run; without a stop
                // status, a timeout is reported as the task's layout-changed status.
                evidence.ProcedureContext.Reject();
                return new(false, run.stopped ?? task.LayoutChangedStatus);
            }
            finally { if (evidence.ProcedureContext.Decision is null) evidence.ProcedureContext.Reject(); }
            // Complete is called only after a passing proof.
            if (run.latestProof.Succeeded)
                await running.Browser.Complete(run.bindingId!, ct);
            return run.latestProof;
        }
        finally
        {
            run.budget?.Dispose();
        }
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, used for the binding fingerprint and the evidence
    /// hash.
    /// </summary>
    static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Statuses that end a run for every task; RunningTask adds each task's extra terminal
    /// statuses.
    /// </summary>
    public static bool IsTerminal(string status) => status is
        "LoginTemporarilyLimited" or "SiteTermsNeedUserAction" or "VerificationRequired" or
        "RecoveryBlocked" or "AccountMismatch" or "ConsentRequired" or "ScopeChanged" or
        "OutcomeUncertain" or "StepLimitReached" or "SiteTermsChangedNeedUserAction" or
        "ConsentChanged" or "BindingChangeNeedsNewSession" or "BindingUnavailable" or
        "BrowserUnavailable" or "Denied";
    sealed class RunningTask(BrowserProcedureTask task, BrowserProcedureSurfaceAccess browser)
    {
        public BrowserProcedureTask Task => task;
        public BrowserProcedureSurfaceAccess Browser => browser;
        public bool IsTerminal(string status) =>
            BrowserProcedureRunner.IsTerminal(status) || task.ExtraTerminalStatuses.Contains(status);
        /// <summary>
        /// Record built from the task's verifier id, a hash of its evidence material and the
        /// current time.
        /// </summary>
        public AgentProcedureVerification Verification() =>
            new(task.VerifierId, Hash(task.EvidenceMaterial), DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Mutable state for one RunAsync call, shared between the tool handlers the session invokes
    /// and the event loop.
    /// </summary>
    sealed class Run(RunningTask running)
    {
        public string stepTool = running.Task.ToolPrefix + ".step";
        public string verifyTool = running.Task.ToolPrefix + ".verify";
        public string? stopped, bindingId;
        public CancellationTokenSource? budget;
        public BrowserProcedureProof latestProof = default!;
        public ToolDescriptor[] tools = default!;
        /// <summary>
        /// Builds a successful step receipt from a host-confirmed action, with its arguments
        /// serialized as StepInput like a step the agent issued.
        /// </summary>
        public AgentProcedureToolReceipt Receipt(BrowserProcedureConfirmedAction action) =>
            new(stepTool, JsonSerializer.SerializeToNode(new StepInput(action.Kind, action.Target), Json)!.AsObject(),
                null, false, true, true, true, null, false, null);
        /// <summary>
        /// On a terminal status the run stops: the status is saved, the budget is cancelled, and an
        /// OperationCanceledException is thrown on the budget token, which RunAsync's catch turns
        /// into a failed proof.
        /// </summary>
        async Task<BrowserProcedureObservation> Observe(CancellationToken token)
        {
            var observation = await running.Browser.Observe(bindingId!, token).ConfigureAwait(false);
            if (running.IsTerminal(observation.Status)) { stopped = observation.Status; budget?.Cancel(); throw new OperationCanceledException(budget!.Token); }
            return observation;
        }
        /// <summary>
        /// Waits for the page to settle by re-observing up to five times, 400 ms apart, while the
        /// page changes, the only matching control is disabled, or a requested target is missing.
        /// That adds at most about 2 s of delay, and the last observation is returned even if it is
        /// still unsettled.
        /// </summary>
        async Task<BrowserProcedureObservation> Observe(StepInput input, CancellationToken token)
        {
            var observation = await Observe(token).ConfigureAwait(false);
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var matching = observation.Controls.Where(c => c.Target == input.Target).ToArray();
                if (observation.Status != "PageChanged" && matching is not [{ Enabled: false }]
                    && (input.Target is null || matching.Length != 0))
                    break;
                await Task.Delay(400, token).ConfigureAwait(false);
                observation = await Observe(token).ConfigureAwait(false);
            }
            return observation;
        }
        /// <summary>
        /// A failing proof that is not terminal is retried up to ten more times, 300 ms apart,
        /// about 3 s in all; a terminal status stops the run as Observe does.
        /// </summary>
        public async Task<BrowserProcedureProof> Verify(CancellationToken token)
        {
            var proof = await running.Task.Verify(token).ConfigureAwait(false);
            for (var attempt = 0; attempt < 10 && !proof.Succeeded && !running.IsTerminal(proof.Status); attempt++)
            {
                await Task.Delay(300, token).ConfigureAwait(false);
                proof = await running.Task.Verify(token).ConfigureAwait(false);
            }
            if (running.IsTerminal(proof.Status)) { stopped = proof.Status; budget?.Cancel(); throw new OperationCanceledException(budget!.Token); }
            return proof;
        }
        public Task<BrowserProcedureObservation> Observe(EmptyInput _, CancellationToken token) => Observe(token);
        /// <summary>
        /// Runs against the settled observation's id. Stop statuses are checked in order, so a
        /// terminal status on the observation after the step overrides an uncertain outcome, which
        /// overrides the result's own status.
        /// </summary>
        public async Task<StepEvidence> Step(StepInput input, CancellationToken token)
        {
            var observation = await Observe(input, token).ConfigureAwait(false);
            var result = await running.Browser.Execute(bindingId!, new BrowserProcedureStep
            {
                ObservationId = observation.ObservationId, Kind = input.Kind, Target = input.Target
            }, token).ConfigureAwait(false);
            if (running.IsTerminal(result.Status)) stopped = result.Status;
            if (result.OutcomeUncertain) stopped = "OutcomeUncertain";
            if (result.Observation is { } after && running.IsTerminal(after.Status))
                stopped = after.Status;
            return new(result);
        }
        /// <summary>
        /// Saves the proof so VerifyAsync and FormatResult see the agent's latest verify call.
        /// </summary>
        public async Task<BrowserProcedureProof> Prove(EmptyInput _, CancellationToken token)
        {
            latestProof = await Verify(token).ConfigureAwait(false); return latestProof;
        }
        public bool AllowTool(ToolDescriptor tool, JsonObject _) =>
            tools.Any(t => t.ToolId == tool.ToolId);
        /// <summary>
        /// Literals are allowed only in step arguments (the kind, a null target, or fields under
        /// /target/), and each must be null or a string of at most 160 characters; a 200-character
        /// string or a number is refused.
        /// </summary>
        public bool AllowLiteral(string tool, string pointer, JsonNode? value) =>
            tool == stepTool && (pointer == "/kind" ||
                pointer == "/target" && value is null ||
                    pointer.StartsWith("/target/", StringComparison.Ordinal)) &&
                (value is null || value is JsonValue textValue &&
                    textValue.TryGetValue<string>(out var text) && text.Length <= 160);
        /// <summary>
        /// Precondition for replaying a step: non-step tools pass, keys and scrolls pass once the
        /// page settles, and any other action needs exactly one enabled, writable control with that
        /// target offering the action, so two such controls or none fail the check.
        /// </summary>
        public async Task<bool> SafeToDispatch(AgentProcedureStep step, JsonObject args, CancellationToken token)
        {
            if (step.ToolId != stepTool) return true;
            var input = JsonSerializer.Deserialize<StepInput>(args, Json);
            if (input is null) return false;
            var observation = await Observe(input, token).ConfigureAwait(false);
            if (input.Kind is BrowserProcedureActionKind.Key or BrowserProcedureActionKind.Scroll)
                return true;
            return observation.Controls.Count(c =>
                c.Enabled && !c.ReadOnly && c.Target == input.Target && c.Actions.Contains(input.Kind)) == 1;
        }
        /// <summary>
        /// Verifies only when the last receipt is a successful verify call whose proof passed, then
        /// checks the goal again, so a state that no longer holds yields null.
        /// </summary>
        public async Task<AgentProcedureVerification?> VerifyAsync(
            AgentProcedureRunEvidence evidence, CancellationToken token)
        {
            if (evidence.Receipts.LastOrDefault()?.ToolId != verifyTool ||
                evidence.Receipts[^1].IsError || !latestProof.Succeeded) return null;
            latestProof = await Verify(token).ConfigureAwait(false); return latestProof.Succeeded ? running.Verification() : null;
        }
        /// <summary>
        /// The verifier's answer is preferred, and the task's success message is used when there is
        /// none.
        /// </summary>
        public string FormatResult(AgentProcedureRunEvidence _) =>
            latestProof.Answer ?? running.Task.SuccessMessage;
    }
}
