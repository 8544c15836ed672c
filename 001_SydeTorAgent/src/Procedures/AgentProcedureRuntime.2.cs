/*
 * Replays, records and learns governed tool procedures for one procedure key, keeping a versioned
 * history in a store that is changed only through version-checked compare-exchange calls. A host
 * starts a run with StartAsync, pulls replayed steps from NextAsync, brackets each dispatch with
 * BeforeDispatchAsync and RecordAsync, and finishes with TryCompleteAsync,
 * PrepareModelCompletionAsync or Abandon. Before each dispatch in verified-completion mode, an
 * empty rejected checkpoint revision is committed, so a crashed or uncertain run leaves a marker
 * that stops later runs until ResolveUncertaintyAsync records an inspection. Successful receipts
 * are compiled into steps whose argument values are bound to inputs or earlier results, validated
 * by rebuilding them, and staged on the context as an acceptance candidate.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Learning;
using System.Security.Cryptography;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Runs one task-terminal governed tool procedure. The runtime owns mutation
/// through the same session task token that wraps host-backed gateway calls.
/// </summary>
public sealed class AgentProcedureRuntime
{
    private readonly AgentProcedureContext _context;
    /// <summary>
    /// Deep copy of the context inputs, so later changes to the caller's object cannot alter
    /// bindings resolved during replay or compilation.
    /// </summary>
    private readonly JsonObject _inputs;
    /// <summary>
    /// Tools keyed by ordinal ToolId; when several descriptors share an id, only the first is kept.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ToolDescriptor> _tools;
    /// <summary>
    /// Hash of the routed tool set; a stored revision is replayed or recovered only when its tool
    /// fingerprint equals this value.
    /// </summary>
    private readonly string _toolFingerprint;
    /// <summary>
    /// Last history read or committed by this run; each compare-exchange uses its Version as the
    /// expected version and replaces this field only on success.
    /// </summary>
    private AgentProcedureHistory? _history;
    /// <summary>
    /// Active verified revision chosen at start; it stays set after replay is disabled, so its id
    /// can still serve as a parent or evidence reference.
    /// </summary>
    private AgentProcedureRevision? _replay;
    /// <summary>
    /// Index of the next replay step; advanced only by a successful receipt while replaying.
    /// </summary>
    private int _cursor;
    private bool _disabled;
    private bool _completed;
    private string? _stopReason;
    /// <summary>
    /// Receipts in arrival order, including recovered ones and error receipts; evidence,
    /// materialization and compilation all read this list.
    /// </summary>
    private readonly List<AgentProcedureToolReceipt> _receipts = [];
    /// <summary>
    /// Ids of checkpoint revisions committed by this run; only these can be marked inspected by
    /// CompleteEffectCheckpoints.
    /// </summary>
    private readonly HashSet<Guid> _ownedCheckpoints = [];
    /// <summary>
    /// Invocation ids announced by BeforeDispatchAsync and not yet matched by a receipt; the open
    /// checkpoint is settled only when this set is empty.
    /// </summary>
    private readonly HashSet<string> _pendingDispatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes BeforeDispatchAsync and RecordAsync so checkpoint writes and receipt bookkeeping
    /// never interleave.
    /// </summary>
    private readonly SemaphoreSlim _receiptGate = new(1, 1);
    /// <summary>
    /// Set once a protected dispatch succeeded with possible side effects, or after recovery;
    /// decides whether a settled intent becomes effect_checkpoint_required instead of a no-action
    /// proof.
    /// </summary>
    private bool _hasEffectCheckpoint;
    /// <summary>
    /// Set by every committed protected dispatch; tells completion to stage an effects
    /// reconciliation even when no new revision is promoted.
    /// </summary>
    private bool _hasIntentHistory;
    /// <summary>
    /// Once set, the generic receipt path no longer settles the open checkpoint.
    /// </summary>
    private bool _hasUncertainOutcome;
    /// <summary>
    /// Id of the checkpoint revision still awaiting settlement; cleared when it is resolved as no
    /// action.
    /// </summary>
    private Guid? _intentCheckpointId;
    /// <summary>
    /// Set when an evidence-preparation replay has verified all its steps, which ends IsReplaying
    /// without disabling the run.
    /// </summary>
    private bool _replayFinished;

    /// <summary>
    /// Builds run state without reading the store; StartAsync performs the history read and all
    /// validation.
    /// </summary>
    private AgentProcedureRuntime(
        AgentProcedureContext context,
        IReadOnlyList<ToolDescriptor> tools)
    {
        _context = context;
        _inputs = context.Inputs.DeepClone().AsObject();
        _tools = tools.GroupBy(t => t.ToolId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _toolFingerprint = FingerprintTools(_tools.Values);
        context.Reject();
        // Host invalidation hook: it stops the run for good and, if a replay revision was chosen,
        // rejects the active revision with the host's reason code through a versioned write.
        context.PendingInvalidation = async (reason, ct) =>
        {
            _disabled = true;
            _completed = true;
            if (_replay is not null)
                await RejectActiveAsync(reason, ct).ConfigureAwait(false);
        };
    }

    public static async Task<AgentProcedureRuntime> StartAsync(
        AgentProcedureContext context,
        IReadOnlyList<ToolDescriptor> tools,
        CancellationToken ct = default)
    {
        // A blank binding fingerprint is refused before anything is built, since every stored
        // revision and checkpoint is matched on it.
        ArgumentException.ThrowIfNullOrWhiteSpace(context.BindingFingerprint, "context.BindingFingerprint");
        var run = new AgentProcedureRuntime(context, tools);
        if (context.RoutineLearningContext is { } learningContext)
        {
            AgentRoutineLearningPolicy.ValidateContext(learningContext);
            // Learning must be set up for this exact key, binding and tool fingerprint; a mismatch
            // throws rather than learning against a different tool set.
            if (learningContext.Key != context.Key ||
                learningContext.BindingFingerprint != context.BindingFingerprint ||
                learningContext.ToolFingerprint != run._toolFingerprint)
            {
                throw new InvalidDataException("Routine learning is not bound to the actual procedure context and routed tool set.");
            }
        }
        // A null history means nothing is stored for this key yet; the checks below then leave
        // replay unset and reject any recovery.
        run._history = await context.Store.GetAsync(context.Key, ct).ConfigureAwait(false);
        // A trailing uncertain or effect checkpoint with no active revision is the marker of an
        // unsettled dispatch, so the run starts stopped and nothing is dispatched until it is
        // inspected.
        if (run._history?.ActiveRevisionId is null && run._stopReason is null &&
            run._history?.Revisions.LastOrDefault() is
            { State: AgentProcedureRevisionState.Rejected, FailureCode:
                "outcome_uncertain" or "effect_checkpoint_required" })
        {
            run._stopReason = "A previous procedure action requires outcome inspection before this task can continue. No action has been repeated.";
        }
        // Replay needs an active, verified revision recorded under the same binding and tool
        // fingerprints; otherwise the run executes freely and may learn a new revision.
        if (run._history?.Revisions.SingleOrDefault(r =>
            r.Id == run._history.ActiveRevisionId) is { State: AgentProcedureRevisionState.Active } revision
            && revision.Verification is not null
            && revision.BindingFingerprint == context.BindingFingerprint
            && revision.ToolFingerprint == run._toolFingerprint)
        {
            run._replay = revision;
        }
        // Recovery needs the unchanged history version, no active revision, and a last revision
        // marked outcome_inspected whose verification equals the supplied inspection, so an
        // accepted recovery never coexists with replay.
        if (context.Recovery is { } recovery)
        {
            var latest = run._history?.Revisions.LastOrDefault();
            if (run._stopReason is not null ||
                context.Mode != AgentProcedureMode.VerifiedCompletion ||
                run._history?.Version != recovery.HistoryVersion ||
                run._history.ActiveRevisionId is not null ||
                recovery.BindingFingerprint != context.BindingFingerprint ||
                latest is null ||
                latest.FailureCode != "outcome_inspected" ||
                latest.Verification is null ||
                latest.BindingFingerprint != context.BindingFingerprint ||
                latest.ToolFingerprint != run._toolFingerprint ||
                latest.Verification != recovery.Inspection ||
                recovery.Receipts.Count is < 1 or > 256 ||
                recovery.Receipts.Any(r => r.IsError || !r.WasDispatched ||
                    !r.MayHaveSideEffects || !r.HostCompletionVerified ||
                    r.OutcomeUncertain != false || !run._tools.TryGetValue(r.ToolId, out var tool) ||
                    !context.AllowTool(tool, r.Arguments)))
            {
                run._stopReason = "The retained action receipts do not match the current host inspection. No action has been repeated.";
            }
            else
            {
                // Receipts are deep-copied so later changes to the recovery object cannot alter
                // evidence.
                run._receipts.AddRange(recovery.Receipts.Select(r => r with
                {
                    Arguments = r.Arguments.DeepClone().AsObject(),
                    Result = r.Result?.DeepClone()
                }));
                // The effect flag makes a later settled intent record effect_checkpoint_required,
                // and the repair reason makes MayDispatch refuse to repeat the recovered calls.
                run._hasEffectCheckpoint = true;
                run.RepairReason = "confirmed_continuation";
            }
        }
        return run;
    }

    /// <summary>
    /// True while a chosen revision is driving steps; disabling the run or a verified
    /// evidence-preparation finish ends it.
    /// </summary>
    public bool IsReplaying => _replay is not null && !_disabled && !_replayFinished;
    /// <summary>
    /// Only verified-completion mode checkpoints dispatches and guards against repeated effects.
    /// </summary>
    public bool ProtectsEffects => _context.Mode == AgentProcedureMode.VerifiedCompletion;
    public string? StopReason => _stopReason;
    public string? RepairReason { get; private set; }

    /// <summary>
    /// With a repair reason set in protected mode, a call is refused when a successful, dispatched,
    /// side-effecting receipt has the same tool id and deep-equal arguments; after recovering a
    /// send with to set to x, the same call returns false while one with to set to y stays allowed.
    /// </summary>
    public bool MayDispatch(string toolId, JsonObject arguments) =>
        _stopReason is null && (!ProtectsEffects || RepairReason is null ||
            !_receipts.Any(r => r.ToolId == toolId && !r.IsError && r.WasDispatched && r.MayHaveSideEffects && JsonNode.DeepEquals(r.Arguments, arguments)));

    /// <summary>
    /// Yields the next replay step with arguments rebuilt from inputs and earlier receipts, or null
    /// when there is nothing to replay; every failure rejects the active revision, records a repair
    /// reason and returns null so the caller proceeds without replay.
    /// </summary>
    public async Task<(string ToolId, JsonObject Arguments)?> NextAsync(
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The cursor does not move here; it advances only when a successful receipt is recorded,
        // so repeated calls before a receipt return the same step.
        if (!IsReplaying || _completed || _cursor >= _replay!.Steps.Count) return null;
        var step = _replay.Steps[_cursor];
        JsonObject arguments;
        // A binding whose source is gone or malformed ends replay instead of dispatching partly
        // filled arguments.
        try { arguments = Materialize(step, _inputs, _receipts); }
        catch (InvalidDataException)
        { await FailReplayAsync("binding_unavailable", ct).ConfigureAwait(false); return null; }
        // A removed tool or a policy refusal of the rebuilt arguments is treated as a change of
        // authority.
        if (!_tools.TryGetValue(step.ToolId, out var descriptor) ||
            !_context.AllowTool(descriptor, arguments))
        {
            await FailReplayAsync("authority_changed", ct).ConfigureAwait(false); return null;
        }
        // The optional host precondition can veto a step; with no check configured every step
        // passes.
        if (_context.CheckPreconditionAsync is not null &&
            !await _context.CheckPreconditionAsync(step, arguments, ct).ConfigureAwait(false))
        {
            await FailReplayAsync("precondition_failed", ct).ConfigureAwait(false); return null;
        }
        return (step.ToolId, arguments);
    }

    public async Task RecordAsync(
        AgentProcedureToolReceipt receipt,
        CancellationToken ct = default)
    {
        // All receipt handling passes through the same gate as BeforeDispatchAsync.
        await _receiptGate.WaitAsync(ct).ConfigureAwait(false);
        try { await RecordCoreAsync(receipt, ct).ConfigureAwait(false); }
        finally { _receiptGate.Release(); }
    }

    /// <summary>
    /// Must precede each protected dispatch, with the invocation id that the matching receipt will
    /// carry; it commits the uncertain-outcome checkpoint first, so a crash after dispatch leaves a
    /// marker that StartAsync stops on.
    /// </summary>
    public async Task BeforeDispatchAsync(
        string? invocationId,
        CancellationToken ct = default)
    {
        if (!ProtectsEffects) return;
        // Do not accept a normal pre-dispatch tool failure until this dispatch
        // has either produced a receipt or been reconciled as a confirmed
        // non-action. Otherwise a failing receipt observer could race the
        // intent checkpoint and bypass outcome inspection.
        await _receiptGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        // Once stopped, no checkpoint is written and the host gets an exception instead of
        // permission to dispatch.
        if (_stopReason is not null)
            throw new InvalidOperationException("Procedure outcome inspection is required before dispatch.");
        // Reuses this run's open checkpoint; if it had moved to effect_checkpoint_required it is
        // set back to outcome_uncertain for the new dispatch, and a failed write throws before the
        // id is registered.
        await WriteIntentCheckpointAsync("outcome_uncertain", ct).ConfigureAwait(false);
        _pendingDispatches.Add(invocationId!);
        _hasIntentHistory = true;
        }
        finally { _receiptGate.Release(); }
    }

    /// <summary>
    /// Creates or updates the single open checkpoint of this run: the first call rejects the active
    /// revision with the code and appends an empty rejected revision whose parent is that active
    /// id, later calls only change that revision's code, and a matching code causes no write.
    /// </summary>
    private async Task WriteIntentCheckpointAsync(string code, CancellationToken ct)
    {
        // With no stored history a version-0 history is assumed, so the first write expects
        // version 0 and produces version 1.
        var history = _history ?? new AgentProcedureHistory(_context.Key, 0, null, []);
        var current = history.Revisions.SingleOrDefault(r => r.Id == _intentCheckpointId);
        if (current?.FailureCode == code) return;
        var id = current?.Id ?? Guid.NewGuid();
        var revisions = current is null
            ? history.Revisions.Select(r => r.Id == history.ActiveRevisionId
                ? r with { State = AgentProcedureRevisionState.Rejected, FailureCode = code }
                : r)
                .Append(new AgentProcedureRevision(
                    id, history.ActiveRevisionId, _context.BindingFingerprint,
                    _toolFingerprint, [], DateTimeOffset.UtcNow,
                    AgentProcedureRevisionState.Rejected, null, code))
                .ToArray()
            : history.Revisions
                .Select(r => r.Id == id ? r with { FailureCode = code } : r)
                .ToArray();
        // Clearing the active id means a replayed revision stays rejected unless completion stages
        // its restoration.
        var replacement = history with
        {
            Version = history.Version + 1,
            ActiveRevisionId = null,
            Revisions = revisions
        };
        // A lost compare-exchange means another writer moved the history; the run stops and the
        // throw keeps the caller from dispatching.
        if (!await _context.Store.CompareExchangeAsync(_context.Key, history.Version, replacement, ct).ConfigureAwait(false))
        {
            _stopReason = "The procedure changed before dispatch. No new action was started; inspect the current task state before continuing.";
            throw new InvalidOperationException("Procedure dispatch checkpoint was not committed.");
        }
        _history = replacement;
        _intentCheckpointId = id;
        _ownedCheckpoints.Add(id);
    }

    /// <summary>
    /// Settles the open checkpoint when no side effect was dispatched, recording outcome_inspected
    /// with a proof whose hash is SHA-256 over the serialized receipts; the active id stays
    /// cleared, and a failed write stops the run without throwing.
    /// </summary>
    private async Task ResolveNoActionIntentAsync(CancellationToken ct)
    {
        if (_intentCheckpointId is not { } id || _history is null) return;
        var proof = new AgentProcedureVerification(
            "physical-outcome-known-v1",
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(_receipts)))),
            DateTimeOffset.UtcNow);
        var replacement = _history with
        {
            Version = _history.Version + 1,
            Revisions = _history.Revisions.Select(r => r.Id == id
                ? r with { FailureCode = "outcome_inspected", Verification = proof }
                : r).ToArray()
        };
        if (!await _context.Store.CompareExchangeAsync(
                _context.Key, _history.Version, replacement, ct).ConfigureAwait(false))
        {
            _stopReason = "The physical action receipt could not be reconciled with the current procedure. Inspect its outcome before continuing.";
            return;
        }
        _history = replacement;
        // Clearing the id makes the next dispatch open a fresh checkpoint instead of editing this
        // settled one.
        _intentCheckpointId = null;
    }

    /// <summary>
    /// Records one receipt and updates checkpoints: an uncertain failed effect stops the run and
    /// keeps the checkpoint at outcome_uncertain, and once no announced dispatch is outstanding the
    /// open checkpoint becomes effect_checkpoint_required if any effect succeeded, or is settled as
    /// no action otherwise.
    /// </summary>
    private async Task RecordCoreAsync(
        AgentProcedureToolReceipt receipt,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _receipts.Add(receipt);
        // A receipt whose invocation id was never announced leaves the pending set unchanged.
        _pendingDispatches.Remove(receipt.InvocationId!);
        if (ProtectsEffects && receipt is { IsError: false, WasDispatched: true, MayHaveSideEffects: true })
            _hasEffectCheckpoint = true;
        // OutcomeUncertain of true or null both count as uncertain; only an explicit false lets a
        // dispatched failure pass as a known outcome.
        if (ProtectsEffects && receipt is { IsError: true, WasDispatched: true, MayHaveSideEffects: true,
                OutcomeUncertain: not false })
        {
            _stopReason = "A tool may have changed external or local state without a confirmed result. Inspect that outcome before continuing; the procedure will not repeat it.";
            _hasUncertainOutcome = true;
            _disabled = true;
            _context.Reject();
            // This write may throw after the stop is already recorded in memory.
            await WriteIntentCheckpointAsync("outcome_uncertain", ct).ConfigureAwait(false);
            return;
        }
        // A validator or authority rejection produces an error receipt, but no
        // dispatch happened and no side effect was possible. Resolve that
        // intent before any host normalization can retain it as uncertain.
        // Never clear an uncertain-outcome tombstone from the generic receipt
        // path; only the explicit outcome inspection path can record proof.
        if (ProtectsEffects && !_hasUncertainOutcome &&
            _intentCheckpointId is { } pending && _pendingDispatches.Count == 0)
        {
            // For example, one dispatch that succeeded with a side effect followed by a validator
            // error receipt, with nothing pending, leaves the checkpoint at
            // effect_checkpoint_required, which an accepted completion later marks inspected.
            if (_hasEffectCheckpoint)
                await WriteIntentCheckpointAsync(
                    "effect_checkpoint_required", ct).ConfigureAwait(false);
            else
                await ResolveNoActionIntentAsync(ct).ConfigureAwait(false);
        }
        // During replay an error receipt ends replay, and a successful one moves to the next step.
        if (IsReplaying)
        {
            if (receipt.IsError) await FailReplayAsync("tool_failed", ct).ConfigureAwait(false);
            else _cursor++;
        }
    }

    /// <summary>
    /// Stops the run permanently; later NextAsync, TryCompleteAsync and PrepareModelCompletionAsync
    /// calls return without doing work.
    /// </summary>
    public void Abandon()
    {
        _disabled = true;
        _completed = true;
        _context.Reject();
    }

    /// <summary>
    /// Completes an autonomous run after it succeeds, or rejects an enabled
    /// replay and allows the session to execute the variant directly.
    /// </summary>
    public async Task<string?> TryCompleteAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A completed or stopped run, or one without receipts, yields no answer and stages
        // nothing.
        if (_completed || _stopReason is not null || _receipts.Count == 0) return null;
        // Evidence preparation never returns an answer here; it only verifies a fully replayed run
        // so PrepareModelCompletionAsync can skip relearning it.
        if (_context.Mode == AgentProcedureMode.EvidencePreparation)
        {
            if (IsReplaying && _cursor >= _replay!.Steps.Count)
            {
                var replayEvidence = new AgentProcedureRunEvidence(
                    _receipts.ToArray(), true, _replay.Id);
                if (await _context.VerifyAsync(
                        replayEvidence, ct).ConfigureAwait(false) is not null)
                    _replayFinished = true;
                else
                    await FailReplayAsync("verification_failed", ct).ConfigureAwait(false);
            }
            return null;
        }
        // A replay stopped midway has nothing to complete; the caller keeps driving steps.
        if (IsReplaying && _cursor < _replay!.Steps.Count) return null;
        // Error receipts are left out of learning but stay in the evidence passed to the verifier.
        var successful = _receipts.Where(r => !r.IsError).ToArray();
        // Every successful receipt must still be on an allowed tool with allowed arguments, or
        // nothing is completed.
        if (successful.Length == 0 || successful.Any(r =>
                !_tools.TryGetValue(r.ToolId, out var d) ||
                !_context.AllowTool(d, r.Arguments)))
            return null;
        var evidence = new AgentProcedureRunEvidence(
            _receipts.ToArray(), IsReplaying, _replay?.Id);
        var proof = await _context.VerifyAsync(evidence, ct).ConfigureAwait(false);
        if (proof is null)
        {
            if (IsReplaying)
                await FailReplayAsync("verification_failed", ct).ConfigureAwait(false);
            return null;
        }
        // A proof lacking verifier id or evidence hash throws, unlike a null proof, which only
        // declines.
        if (string.IsNullOrWhiteSpace(proof.VerifierId) ||
            string.IsNullOrWhiteSpace(proof.EvidenceHash))
            throw new InvalidDataException("A procedure verifier must issue an identified receipt.");
        var formatted = _context.FormatResult(evidence);
        if (string.IsNullOrWhiteSpace(formatted)) return null;
        // The history last seen by this run becomes the expected state handed to the staged
        // acceptance.
        var expected = _history;
        if (IsReplaying)
        {
            // Verified replay reconciles its physical effects through the
            // same declaration fence used by first execution. A crash between
            // dispatch and accepted completion cannot leave uncertain
            // authority silently bypassed.
            if (_hasIntentHistory)
                StageEffectsAcceptance(proof, expected!, _replay!.Id);
        }
        else
        {
            // Without a planner the successful receipts are compiled directly; a planner's
            // proposed steps face the same validation.
            var candidate = _context.Planner is null
                ? Compile(_context, _inputs, successful)
                : await _context.Planner
                    .CreateCandidateAsync(_context, evidence, ct)
                    .ConfigureAwait(false);
            // A candidate is promoted only if rebuilding each step reproduces its receipt's
            // arguments; otherwise only effect checkpoints are reconciled and no revision is made
            // active.
            if (candidate is not null && ValidateCandidate(candidate, successful))
            {
                var steps = CloneSteps(candidate.Steps);
                StagePromotion(steps, proof, expected);
            }
            else if (_hasIntentHistory)
                StageEffectsAcceptance(proof, expected!, null);
        }
        // Marking completion makes later calls return null, so the acceptance is staged only once.
        _completed = true;
        return formatted;
    }

    /// <summary>
    /// Stages the model's terminal answer with its host-proved evidence.
    /// The read half of an already-applied effect-reconciliation waits here
    /// until the model can state its result.
    /// </summary>
    public async Task PrepareModelCompletionAsync(
        CancellationToken ct = default)
    {
        // Only for evidence preparation; a finished or stopped run does nothing.
        if (_context.Mode != AgentProcedureMode.EvidencePreparation ||
            _completed || _stopReason is not null) return;
        var receipts = new List<AgentProcedureToolReceipt>();
        // Builds the learnable prefix: it ends at the first side-effecting receipt, unknown or
        // disallowed tool, or successful receipt lacking host verification, while error receipts
        // are skipped without ending it.
        foreach (var receipt in _receipts)
        {
            if (receipt.MayHaveSideEffects ||
                !_tools.TryGetValue(receipt.ToolId, out var descriptor) ||
                !_context.AllowTool(descriptor, receipt.Arguments)) break;
            if (!receipt.IsError)
            {
                if (!receipt.HostCompletionVerified) break;
                receipts.Add(receipt);
            }
        }
        AgentProcedureCandidate? candidate = null;
        var bound = 0;
        // Finds the longest compilable prefix; a receipt compiles using only earlier receipts, so
        // once a prefix fails every longer one fails too, and for receipts A, B, C where C holds a
        // disallowed literal, bound ends at 2.
        for (var i = 1; i <= receipts.Count; i++)
        {
            var next = Compile(_context, _inputs, receipts.Take(i).ToArray());
            if (next is null) break;
            candidate = next; bound = i;
        }
        // When a verified, still-enabled replay already covers at least this prefix, nothing new
        // would be learned, so nothing is staged.
        if (candidate is null || (_replayFinished && !_disabled &&
            bound <= _replay!.Steps.Count)) return;
        var acceptedReceipts = receipts.Take(bound).ToArray();
        // The verifier sees only the accepted prefix, marked as not replayed.
        var proof = await _context.VerifyAsync(new AgentProcedureRunEvidence(
            acceptedReceipts, false, _replay?.Id), ct).ConfigureAwait(false);
        if (proof is null || !ValidateCandidate(candidate, acceptedReceipts)) return;
        var steps = CloneSteps(candidate.Steps);
        var expected = _history;
        StagePromotion(steps, proof, expected);
        _completed = true;
    }

    /// <summary>
    /// Builds a new active revision from the steps and proof, marks owned effect checkpoints
    /// inspected, supersedes every other active revision and stages the result as a promotion at
    /// the next version, or version 1 when no history exists.
    /// </summary>
    private void StagePromotion(
        IReadOnlyList<AgentProcedureStep> steps,
        AgentProcedureVerification proof,
        AgentProcedureHistory? expected)
    {
        var revision = new AgentProcedureRevision(
            Guid.NewGuid(),
            expected?.ActiveRevisionId ?? _replay?.Id,
            _context.BindingFingerprint,
            _toolFingerprint,
            steps,
            DateTimeOffset.UtcNow,
            AgentProcedureRevisionState.Active,
            proof);
        var revisions = CompleteEffectCheckpoints(expected?.Revisions ?? [], proof)
            .Select(r => r.State == AgentProcedureRevisionState.Active
                ? r with { State = AgentProcedureRevisionState.Superseded } : r)
            .Append(revision).ToArray();
        StageAcceptance(AgentProcedureAcceptanceCandidateKind.PromoteRevision,
            expected, new AgentProcedureHistory(_context.Key,
                (expected?.Version ?? 0) + 1, revision.Id, revisions), proof);
    }

    /// <summary>
    /// Stages a history in which owned effect checkpoints are marked inspected and, when a revision
    /// id is given, that revision is made active again with its failure code cleared; with no id
    /// the history has no active revision.
    /// </summary>
    private void StageEffectsAcceptance(
        AgentProcedureVerification proof,
        AgentProcedureHistory expected,
        Guid? restoreRevision)
    {
        var revisions = CompleteEffectCheckpoints(expected.Revisions, proof)
            .Select(r => restoreRevision is { } id && r.Id == id
                ? r with { State = AgentProcedureRevisionState.Active, FailureCode = null }
                : r).ToArray();
        var replacement = expected with
        {
            Version = expected.Version + 1,
            ActiveRevisionId = restoreRevision,
            Revisions = revisions
        };
        StageAcceptance(
            AgentProcedureAcceptanceCandidateKind.ReconcileEffects,
            expected,
            replacement,
            proof);
    }

    /// <summary>
    /// Freezes the expected and replacement histories with the fingerprints and proof, then gives
    /// the context both the candidate and a delegate that applies it to the store; this method
    /// performs no store write itself.
    /// </summary>
    private void StageAcceptance(
        AgentProcedureAcceptanceCandidateKind kind,
        AgentProcedureHistory? expected,
        AgentProcedureHistory replacement,
        AgentProcedureVerification proof)
    {
        var candidate = AgentProcedureAcceptanceCandidate.Freeze(
            kind, expected, replacement, _context.BindingFingerprint,
            _toolFingerprint, proof);
        _context.PendingCandidate = candidate;
        _context.PendingAcceptance =
            token => candidate.ApplyAsync(_context.Store, token);
    }

    /// <summary>
    /// Marks inspected only checkpoints created by this run that are still empty,
    /// effect_checkpoint_required and unverified; outcome_uncertain markers and other runs'
    /// checkpoints are left for ResolveUncertaintyAsync.
    /// </summary>
    private IEnumerable<AgentProcedureRevision> CompleteEffectCheckpoints(
        IReadOnlyList<AgentProcedureRevision> revisions,
        AgentProcedureVerification proof) =>
        revisions.Select(r => _ownedCheckpoints.Contains(r.Id) && r is
        { Steps.Count: 0, FailureCode: "effect_checkpoint_required", Verification: null }
            ? r with { FailureCode = "outcome_inspected", Verification = proof }
            : r);

    /// <summary>
    /// The repair reason is set first, which also turns on MayDispatch's duplicate-effect refusal
    /// in protected mode, before replay is disabled and the active revision rejected.
    /// </summary>
    private async Task FailReplayAsync(string reason, CancellationToken ct)
    {
        RepairReason = reason;
        _disabled = true;
        await RejectActiveAsync(reason, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects the active revision with the code and, for the two uncertainty codes, appends an
    /// empty rejected marker whose parent is that revision; other codes with no active revision
    /// write nothing, and a lost compare-exchange stops the run.
    /// </summary>
    private async Task RejectActiveAsync(string code, CancellationToken ct)
    {
        var history = _history ?? new AgentProcedureHistory(_context.Key, 0, null, []);
        var active = history.ActiveRevisionId;
        if (active is null && code is not "outcome_uncertain" and not "effect_checkpoint_required") return;
        var revisions = history.Revisions.Select(r => r.Id == active
            ? r with { State = AgentProcedureRevisionState.Rejected, FailureCode = code }
            : r).ToArray();
        if (code is "outcome_uncertain" or "effect_checkpoint_required")
        {
            revisions = revisions.Append(new AgentProcedureRevision(
                    Guid.NewGuid(), active, _context.BindingFingerprint,
                    _toolFingerprint, [], DateTimeOffset.UtcNow,
                    AgentProcedureRevisionState.Rejected, null, code)).ToArray();
        }
        var replacement = history with
        {
            Version = history.Version + 1,
            ActiveRevisionId = null,
            Revisions = revisions
        };
        if (await _context.Store.CompareExchangeAsync(_context.Key, history.Version, replacement, ct).ConfigureAwait(false))
            _history = replacement;
        else
            _stopReason = "The procedure changed while its replay was being invalidated. Inspect the current procedure before continuing.";
    }

    /// <summary>
    /// Host reconciliation after an unknown physical outcome has been checked
    /// through an identified, revision-bound external source.
    /// </summary>
    public static async Task<bool> ResolveUncertaintyAsync(
        IAgentProcedureStore store, AgentProcedureKey key,
        long expectedVersion, AgentProcedureVerification inspection,
        CancellationToken ct = default)
    {
        // Succeeds only against the exact expected version with no active revision and an
        // inspection carrying both a verifier id and an evidence hash; any mismatch returns false
        // without writing.
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        if (history?.Version != expectedVersion ||
            history.ActiveRevisionId is not null ||
            string.IsNullOrWhiteSpace(inspection.VerifierId) ||
            string.IsNullOrWhiteSpace(inspection.EvidenceHash)) return false;
        // Only a trailing uncertainty marker can be resolved, not one followed by other revisions.
        var uncertain = history.Revisions.LastOrDefault();
        if (uncertain?.FailureCode is not
                ("outcome_uncertain" or "effect_checkpoint_required"))
            return false;
        // The resolution is appended as a new empty rejected revision with outcome_inspected and
        // the marker as parent; as the last revision it stops StartAsync from halting, and a
        // recovery whose inspection equals this verification can continue.
        var resolved = new AgentProcedureRevision(
            Guid.NewGuid(), uncertain.Id, uncertain.BindingFingerprint,
            uncertain.ToolFingerprint, [], DateTimeOffset.UtcNow,
            AgentProcedureRevisionState.Rejected, inspection, "outcome_inspected");
        // Returns the store's compare-exchange result, so a concurrent writer makes this return
        // false.
        return await store.CompareExchangeAsync(key, expectedVersion,
            history with
            {
                Version = expectedVersion + 1,
                Revisions = history.Revisions.Append(resolved).ToArray()
            }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Restores a verified revision without accepting stale identities or
    /// overwriting a newer history transition.
    /// </summary>
    public static async Task<bool> RollbackAsync(
        IAgentProcedureStore store, AgentProcedureKey key,
        long expectedVersion, Guid revisionId,
        string bindingFingerprint, string toolFingerprint,
        CancellationToken ct = default)
    {
        // The stored version must equal the caller's expected version; a null history also fails.
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        if (history?.Version != expectedVersion) return false;
        // Rollback is refused while the last revision is an unsettled uncertainty marker.
        if (history.Revisions.LastOrDefault()?.FailureCode is
            "outcome_uncertain" or "effect_checkpoint_required")
            return false;
        var target = history.Revisions.SingleOrDefault(r => r.Id == revisionId);
        // Only verified revisions with steps, recorded under the given fingerprints, can be
        // restored; checkpoint and marker revisions have no steps and are excluded.
        if (target?.Verification is null || target.Steps.Count == 0 ||
            target.BindingFingerprint != bindingFingerprint ||
            target.ToolFingerprint != toolFingerprint) return false;
        // The target becomes active with its failure code cleared and every other active revision
        // is superseded, leaving the target as the only active revision.
        var replacement = history with
        {
            Version = expectedVersion + 1,
            ActiveRevisionId = target.Id,
            Revisions = history.Revisions.Select(r => r.Id == target.Id
                ? r with { State = AgentProcedureRevisionState.Active, FailureCode = null }
                : r.State == AgentProcedureRevisionState.Active
                    ? r with { State = AgentProcedureRevisionState.Superseded }
                    : r).ToArray()
        };
        return await store.CompareExchangeAsync(key, expectedVersion, replacement, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts a candidate only with one step per receipt in order, each using the same tool,
    /// passing ValidateConstants, and rebuilding arguments the context deems equivalent to that
    /// receipt's from the earlier receipts alone; a binding error counts as rejection.
    /// </summary>
    private bool ValidateCandidate(
        AgentProcedureCandidate candidate,
        IReadOnlyList<AgentProcedureToolReceipt> receipts)
    {
        if (candidate.Steps.Count != receipts.Count) return false;
        try
        {
            for (var i = 0; i < candidate.Steps.Count; i++)
            {
                var step = candidate.Steps[i];
                if (step.ToolId != receipts[i].ToolId || !ValidateConstants(step, _context))
                    return false;
                if (!_context.Equivalent(
                        Materialize(step, _inputs, receipts.Take(i).ToArray()),
                        receipts[i].Arguments)) return false;
            }
            return true;
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Hashes the tools in ordinal ToolId order, so input order does not matter, but a change to
    /// any listed property, the description included, yields a new fingerprint and stops existing
    /// revisions from being replayed or recovered.
    /// </summary>
    public static string FingerprintTools(IEnumerable<ToolDescriptor> tools)
    {
        var payload = JsonSerializer.Serialize(tools
            .OrderBy(t => t.ToolId, StringComparer.Ordinal)
            .Select(t => new
            {
                t.ToolId,
                t.OwnerAgentId,
                t.Description,
                InputType = t.InputType.FullName,
                OutputType = t.OutputType.FullName,
                t.InputSchema,
                t.SideEffect,
                t.DataAccess,
                t.SupportsProcedureEvidencePreparation,
                RequiresHostValidation = t.ResolveSideEffect is not null,
                t.ImplementationFingerprint
            }));
        return Convert.ToHexString(SHA256.HashData(System.Text
            .Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Arguments are deep-copied and binding lists copied, so staged steps share no JSON nodes with
    /// receipts or candidates.
    /// </summary>
    private static IReadOnlyList<AgentProcedureStep> CloneSteps(
        IReadOnlyList<AgentProcedureStep> steps) => steps.Select(s =>
            new AgentProcedureStep(s.ToolId, s.Arguments.DeepClone().AsObject(),
                s.Bindings.ToArray())).ToArray();

    /// <summary>
    /// Turns receipts into steps: each argument node first tries a binding to one unique equivalent
    /// input value, else to the nearest earlier result holding exactly one equivalent value;
    /// failing that, objects and arrays recurse into children and leaves must be allowed literals,
    /// and any failure returns null for the whole candidate.
    /// </summary>
    private static AgentProcedureCandidate? Compile(
        AgentProcedureContext context, JsonObject inputs,
        IReadOnlyList<AgentProcedureToolReceipt> receipts)
    {
        var steps = new List<AgentProcedureStep>();
        // Pointers and values of every input node, root included, so a whole argument object can
        // bind to the entire input.
        var inputValues = Walk(inputs).ToArray();
        for (var index = 0; index < receipts.Count; index++)
        {
            var receipt = receipts[index];
            var arguments = receipt.Arguments.DeepClone().AsObject();
            var bindings = new List<AgentProcedureBinding>();
            bool Infer(JsonNode node, string target)
            {
                // Two or more equivalent input values are ambiguous and fall through to prior
                // results rather than binding to either.
                var inputMatches = inputValues.Where(p =>
                    p.Value is not null && context.Equivalent(p.Value, node)).ToArray();
                if (inputMatches.Length == 1)
                {
                    bindings.Add(new AgentProcedureBinding(
                        target, AgentProcedureValueSource.Input,
                        inputMatches[0].Pointer, null));
                    return true;
                }
                // Earlier results are searched from the nearest back; a result with several
                // matches stops the search, so an older unique match is not used.
                for (var prior = index - 1; prior >= 0; prior--)
                {
                    var matches = Walk(receipts[prior].Result).Where(p =>
                        p.Value is not null && context.Equivalent(p.Value, node)).ToArray();
                    if (matches.Length == 1)
                    {
                        bindings.Add(new AgentProcedureBinding(
                            target, AgentProcedureValueSource.PriorResult,
                            matches[0].Pointer, prior));
                        return true;
                    }
                    if (matches.Length > 1) break;
                }
                // An empty object or array passes here with no binding and no literal check.
                if (node is JsonObject obj)
                    return obj.All(p => Infer(p.Value!, target +
                        "/" + Escape(p.Key)));
                if (node is JsonArray arr)
                    return arr.Select((v, i) => (v, i)).All(p => Infer(p.v!,
                        target + "/" + p.i));
                // An unbound leaf is kept only if the context allows it as a literal; without an
                // AllowLiteral hook every such leaf fails.
                return context.AllowLiteral?.Invoke(
                    receipt.ToolId, target, node) == true;
            }
            // Inference starts at the root pointer, so arguments equal to a unique input object
            // become one whole-object binding.
            if (!Infer(arguments, "")) return null;
            // Replacing a value does not change a serialized JSON array's
            // length. Places where one receipt supplies only some list items
            // remain authoritative literal arguments; replacing the entire
            // array must use an unambiguous whole-array binding elsewhere.
            JsonNode scrubbed = arguments;
            // Bound positions are nulled, not removed, so Materialize can refill them with Set,
            // which only replaces existing keys or indexes; a root binding nulls the whole value
            // and the step stores an empty object.
            foreach (var binding in bindings)
                Set(ref scrubbed, binding.TargetPointer, null);
            steps.Add(new AgentProcedureStep(
                receipt.ToolId, scrubbed as JsonObject ?? new JsonObject(),
                bindings));
        }
        return new AgentProcedureCandidate(steps);
    }

    /// <summary>
    /// Checks a stored step's shape: target pointers must be distinct, none may lie under another,
    /// and a root target excludes all others; every leaf under a bound target must be null and
    /// every other leaf an allowed literal.
    /// </summary>
    private static bool ValidateConstants(
        AgentProcedureStep step, AgentProcedureContext context)
    {
        var bound = step.Bindings.Select(b => b.TargetPointer).ToArray();
        if (bound.Distinct(StringComparer.Ordinal).Count() != bound.Length)
            return false;
        foreach (var left in bound)
            foreach (var right in bound)
                if (left != right && (left.Length == 0 ||
                    right.StartsWith(left + "/", StringComparison.Ordinal)))
                    return false;
        // A bound value is never also a validated constant. For array values
        // this covers the node itself and every descendant pointer.
        return Walk(step.Arguments).Where(p =>
            p.Value is not JsonObject and not JsonArray)
            .All(p => bound.Any(b => b.Length == 0 ||
                p.Pointer == b || p.Pointer.StartsWith(b + "/", StringComparison.Ordinal))
                ? p.Value is null
                : context.AllowLiteral?.Invoke(step.ToolId, p.Pointer, p.Value) == true);
    }

    /// <summary>
    /// Rebuilds arguments from a step's scrubbed copy by writing each binding's source value at its
    /// target in binding order; input bindings need no step index and prior-result bindings an
    /// index within the receipts passed in, and a missing source or a non-object result throws
    /// InvalidDataException.
    /// </summary>
    private static JsonObject Materialize(
        AgentProcedureStep step, JsonObject inputs,
        IReadOnlyList<AgentProcedureToolReceipt> prior)
    {
        var arguments = step.Arguments.DeepClone();
        foreach (var binding in step.Bindings)
        {
            var root = binding.Source switch
            {
                AgentProcedureValueSource.Input when binding.StepIndex is null => inputs,
                AgentProcedureValueSource.PriorResult when binding.StepIndex is >= 0 and var i &&
                    i < prior.Count => prior[binding.StepIndex.Value].Result,
                // Other combinations are malformed cache records, not proofs
                // that a literal receipt value is authoritative. Strict
                // replay stops; compilation catches these before storage.
                _ => throw new InvalidDataException("Invalid procedure binding.")
            };
            var value = Get(root!, binding.SourcePointer);
            // Values are deep-copied so the arguments share no nodes with the inputs or receipts
            // they came from.
            Set(ref arguments, binding.TargetPointer, value?.DeepClone());
        }
        return arguments as JsonObject ??
            throw new InvalidDataException("Procedure arguments must be an object.");
    }

    /// <summary>
    /// Yields each node in pre-order with its JSON Pointer, starting with the root at the empty
    /// pointer; JSON nulls appear as null values with their pointers.
    /// </summary>
    private static IEnumerable<(string Pointer, JsonNode? Value)> Walk(
        JsonNode? value, string pointer = "")
    {
        yield return (pointer, value);
        if (value is JsonObject obj)
            foreach (var p in obj)
                foreach (var child in Walk(p.Value, pointer + "/" + Escape(p.Key)))
                    yield return child;
        if (value is JsonArray arr)
            for (var i = 0; i < arr.Count; i++)
                foreach (var child in Walk(arr[i], pointer + "/" + i))
                    yield return child;
    }

    /// <summary>
    /// JSON Pointer escaping replaces '~' before '/', so a/b becomes a~1b and a literal ~1 becomes
    /// ~01 rather than looking like an escaped slash.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
    /// <summary>
    /// Splits a pointer into unescaped tokens: the empty pointer is the root, others must start
    /// with '/', and each '~' must be followed by '0' or '1'; for example /a~1b/0 gives a/b and 0.
    /// </summary>
    private static string[] Parts(string pointer)
    {
        if (pointer == "") return [];
        if (!pointer.StartsWith('/')) throw new InvalidDataException("Invalid JSON pointer.");
        for (var i = 0; i < pointer.Length; i++)
            if (pointer[i] == '~' && (++i >= pointer.Length || pointer[i] is not '0' and not '1'))
                throw new InvalidDataException("Invalid JSON pointer escape.");
        // Undoing '~1' before '~0' keeps ~01 as the literal ~1.
        return pointer[1..].Split('/')
            .Select(p => p.Replace("~1", "/").Replace("~0", "~")).ToArray();
    }

    /// <summary>
    /// Follows tokens as property names on objects or in-range indexes on arrays; any missing step
    /// throws.
    /// </summary>
    private static JsonNode? Get(JsonNode root, string pointer)
    {
        JsonNode? node = root;
        foreach (var part in Parts(pointer))
        {
            if (node is JsonObject obj && obj.TryGetPropertyValue(part, out var value))
                node = value;
            else if (node is JsonArray arr && int.TryParse(part, out var i) &&
                i >= 0 && i < arr.Count) node = arr[i];
            else throw new InvalidDataException("Procedure source no longer exists.");
        }
        return node;
    }

    /// <summary>
    /// Writes only at an existing location: the root is replaced outright, otherwise the parent is
    /// found with Get and the last token must name an existing property or an in-range array index,
    /// so no property is ever added.
    /// </summary>
    private static void Set(ref JsonNode root, string pointer, JsonNode? value)
    {
        var parts = Parts(pointer);
        if (parts.Length == 0) { root = value!; return; }
        // The parent prefix is re-escaped because Get parses a pointer string again.
        var parent = parts.Length == 1 ? root : Get(root,
            "/" + string.Join('/', parts[..^1].Select(Escape)));
        if (parent is JsonObject obj && obj.ContainsKey(parts[^1])) obj[parts[^1]] = value;
        else if (parent is JsonArray arr && int.TryParse(parts[^1], out var i)
            && i >= 0 && i < arr.Count) arr[i] = value;
        else throw new InvalidDataException("Invalid procedure target.");
    }
}
