/*
 * Runs one agent execution against a stored, versioned procedure history: it may replay a verified
 * revision step by step, records every tool receipt, and on verified completion stages either a
 * new revision compiled from the receipts or a reconciliation of dispatch checkpoints. StartAsync
 * loads the history and picks replay or recovery; each tool call then goes through NextAsync while
 * replaying, BeforeDispatchAsync in protected mode, and RecordAsync, and the run ends with
 * TryCompleteAsync or PrepareModelCompletionAsync. Every store write is a CompareExchangeAsync
 * against the cached _history version, and a lost exchange sets StopReason. Promotions are only
 * staged on the context; the host applies them later.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Learning;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>Run-scoped deterministic procedure state. Create a fresh instance per harness execution.</summary>
public sealed class AgentProcedureRuntime
{
    private readonly AgentProcedureContext _context;
    /// <summary>
    /// Deep copy taken at construction, so later edits to context.Inputs do not change what
    /// bindings resolve to.
    /// </summary>
    private readonly JsonObject _inputs;
    /// <summary>
    /// Keyed by ordinal ToolId; when descriptors share an id, the first one wins.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ToolDescriptor> _tools;
    /// <summary>
    /// SHA-256 hex of the sorted tool descriptors. A revision is only replayed or recovered when
    /// its stored ToolFingerprint equals this value.
    /// </summary>
    private readonly string _toolFingerprint;
    /// <summary>
    /// Every receipt in record order, errors included. PriorResult bindings index into this list
    /// while replaying.
    /// </summary>
    private readonly List<AgentProcedureToolReceipt> _receipts = [];
    /// <summary>
    /// Ids of checkpoint revisions written by this run. CompleteEffectCheckpoints only completes
    /// these ones.
    /// </summary>
    private readonly HashSet<Guid> _ownedCheckpoints = [];
    /// <summary>
    /// Invocation ids announced by BeforeDispatchAsync that have no receipt yet. Checkpoint
    /// reconciliation waits until this set is empty.
    /// </summary>
    private readonly HashSet<string> _pendingDispatches = new(StringComparer.Ordinal);
    /// <summary>
    /// One-permit gate that serializes RecordAsync and BeforeDispatchAsync, so checkpoint writes
    /// and receipt bookkeeping never interleave.
    /// </summary>
    private readonly SemaphoreSlim _receiptGate = new(1, 1);
    /// <summary>
    /// Last history this run read or committed. Its Version is the expected value for every
    /// compare-exchange, and it stays null until something is stored.
    /// </summary>
    private AgentProcedureHistory? _history;
    /// <summary>
    /// Active revision id at start. StagePromotion uses it as the last fallback parent.
    /// </summary>
    private Guid? _startingRevision;
    private AgentProcedureRevision? _replay;
    /// <summary>
    /// Index of the next replay step. Only a successful receipt recorded while replaying advances
    /// it.
    /// </summary>
    private int _cursor;
    private bool _disabled;
    private bool _completed;
    private string? _stopReason;
    /// <summary>
    /// Sticky flag that is set once a dispatched, successful, side-effecting receipt is seen, or
    /// when recovery receipts are adopted. It makes reconciliation keep an
    /// effect_checkpoint_required marker instead of resolving it.
    /// </summary>
    private bool _hasEffectCheckpoint;
    /// <summary>
    /// Set after BeforeDispatchAsync commits a checkpoint. It makes completion stage an effects
    /// reconciliation even when no new revision is promoted.
    /// </summary>
    private bool _hasIntentHistory;
    private bool _hasUncertainOutcome;
    /// <summary>
    /// The one checkpoint revision this run keeps updating, so repeated dispatches rewrite the same
    /// marker rather than appending new ones.
    /// </summary>
    private Guid? _intentCheckpointId;
    /// <summary>
    /// Set when an evidence-preparation replay reached its end and passed verification.
    /// </summary>
    private bool _replayFinished;

    private AgentProcedureRuntime(AgentProcedureContext context,
                                  IReadOnlyList<ToolDescriptor> tools)
    {
        _context = context;
        _inputs = (JsonObject)context.Inputs.DeepClone();
        // GroupBy followed by First keeps the first descriptor per id, so duplicate ids do not
        // make ToDictionary throw.
        _tools = tools.GroupBy(t => t.ToolId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _toolFingerprint = FingerprintTools(_tools.Values);
        // Reject is called on the context before any state is loaded. Abandon and an uncertain
        // receipt call it again.
        context.Reject();
        // Hook that invalidates the run: it stops replay and completion, and if a replay revision
        // was chosen it also rejects the store's active revision with the given reason.
        context.PendingInvalidation = async (reason, ct) =>
        {
            _disabled = true;
            _completed = true;
            if (_replay is not null) await RejectActiveAsync(reason, ct).ConfigureAwait(false);
        };
    }

    public static async Task<AgentProcedureRuntime> StartAsync(
        AgentProcedureContext context, IReadOnlyList<ToolDescriptor> tools,
        CancellationToken ct = default)
    {
        // A null, empty or whitespace binding fingerprint throws here, before any store access.
        ArgumentException.ThrowIfNullOrWhiteSpace(
            context.BindingFingerprint);
        var run = new AgentProcedureRuntime(context, tools);
        if (context.RoutineLearningContext is { } learningContext)
        {
            AgentRoutineLearningPolicy.ValidateContext(learningContext);
            // Learning data must describe this exact key, binding and routed tool set; otherwise
            // startup throws InvalidDataException.
            if (learningContext.Key != context.Key ||
                learningContext.BindingFingerprint != context.BindingFingerprint ||
                learningContext.ToolFingerprint != run._toolFingerprint)
            {
                throw new InvalidDataException(
                    "Routine learning is not bound to the actual procedure context and routed tool set.");
            }
        }
        // A null history means nothing is stored yet. The version check below treats that as
        // version 0.
        run._history = await context.Store.GetAsync(context.Key, ct).ConfigureAwait(false);
        run._startingRevision = run._history?.ActiveRevisionId;
        // Optimistic start: expected 0 with no history passes, but expected 3 with a stored
        // version of 4 throws.
        if (context.ExpectedHistoryVersion is { } expected &&
            (run._history?.Version ?? 0L) != expected)
        {
            throw new InvalidOperationException(
                "The saved procedure changed. Read its current revision before starting.");
        }
        // Blocks the run while the newest revision is an unresolved checkpoint and nothing is
        // active. ResolveUncertaintyAsync appends an outcome_inspected revision, which changes
        // LastOrDefault and lifts this block.
        if (run._history is { ActiveRevisionId: null } &&
            run._history.Revisions.LastOrDefault() is
            { State: AgentProcedureRevisionState.Rejected, FailureCode:
                "outcome_uncertain" or "effect_checkpoint_required" })
            run._stopReason =
                "A previous procedure action requires outcome inspection before this task can continue. No action has been repeated.";
        // SingleOrDefault throws if two revisions share the active id. A null active id matches
        // nothing.
        var revision = run._history?.Revisions.SingleOrDefault(r => r.Id == run._history.ActiveRevisionId);
        // Replay needs an active, verified revision recorded under the same binding and tool
        // fingerprints. Otherwise the run records from scratch.
        if (revision is { State: AgentProcedureRevisionState.Active, Verification: not null } &&
            revision.BindingFingerprint == context.BindingFingerprint &&
            revision.ToolFingerprint == run._toolFingerprint)
            run._replay = revision;
        // Recovery adopts host-confirmed receipts from an interrupted run. Every condition must
        // hold: no stop, protected mode, the exact history version, nothing active, and the latest
        // revision is an outcome_inspected marker whose verification equals the recovery
        // inspection under the same fingerprints.
        if (context.Recovery is { } recovery)
        {
            var last = run._history?.Revisions.LastOrDefault();
            if (run._stopReason is null &&
                context.Mode == AgentProcedureMode.VerifiedCompletion &&
                run._history?.Version == recovery.HistoryVersion &&
                run._history.ActiveRevisionId is null &&
                recovery.BindingFingerprint == context.BindingFingerprint &&
                last is { FailureCode: "outcome_inspected" } &&
                last.Verification is not null &&
                last.BindingFingerprint == context.BindingFingerprint &&
                last.ToolFingerprint == run._toolFingerprint &&
                last.Verification == recovery.Inspection &&
                recovery.Receipts.Count is > 0 and <= 256 &&
                !recovery.Receipts.Any(r => r is not
                {
                    // Each of the 1 to 256 receipts must be a successful, dispatched,
                    // side-effecting call that the host verified and whose outcome is certain, and
                    // its tool must still be present and allowed.
                    IsError: false,
                    WasDispatched: true,
                    MayHaveSideEffects: true,
                    HostCompletionVerified: true,
                    OutcomeUncertain: false
                } ||
                    !run._tools.TryGetValue(r.ToolId, out var tool) ||
                    !context.AllowTool(tool, r.Arguments)))
            {
                // Receipts are deep-cloned so the caller's recovery objects cannot change this
                // run's evidence later.
                run._receipts.AddRange(recovery.Receipts.Select(r =>
                    r with
                    {
                        Arguments = (JsonObject)r.Arguments.DeepClone(),
                        Result = r.Result?.DeepClone()
                    }));
                // Setting RepairReason here arms the MayDispatch duplicate guard, and the effect
                // flag keeps later checkpoints unresolved.
                run._hasEffectCheckpoint = true;
                run.RepairReason = "confirmed_continuation";
            }
            else
                run._stopReason =
                    "The retained action receipts do not match the current host inspection. No action has been repeated.";
        }
        return run;
    }

    /// <summary>
    /// Replay ends when it is disabled by a failure or invalidation, or when an
    /// evidence-preparation replay has been verified.
    /// </summary>
    public bool IsReplaying => _replay is not null && !_disabled && !_replayFinished;
    public bool ProtectsEffects => _context.Mode == AgentProcedureMode.VerifiedCompletion;
    public string? StopReason => _stopReason;
    public string? RepairReason { get; private set; }

    /// <summary>
    /// Always false once stopped. After a repair in protected mode it refuses a call that already
    /// has a successful, dispatched, side-effecting receipt with deep-equal arguments. For example,
    /// with a receipt for tool x and {"a":1}, a call to x with {"a":1} is refused and one with
    /// {"a":2} is allowed.
    /// </summary>
    public bool MayDispatch(string toolId, JsonObject arguments) =>
        _stopReason is null &&
        (!ProtectsEffects || RepairReason is null ||
         !_receipts.Any(r => r.ToolId == toolId &&
                             !r.IsError && r.WasDispatched && r.MayHaveSideEffects &&
                             JsonNode.DeepEquals(r.Arguments, arguments)));

    public async Task<(string ToolId, JsonObject Arguments)?> NextAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The cursor is not moved here, so calling twice before RecordAsync returns the same step.
        if (!IsReplaying || _completed || _cursor >= _replay!.Steps.Count) return null;
        var step = _replay.Steps[_cursor];
        JsonObject arguments;
        // Bindings are resolved against the inputs and the receipts so far. A missing source or
        // target rejects the replayed revision.
        try { arguments = Materialize(step, _inputs, _receipts); }
        catch (InvalidDataException)
        {
            await FailReplayAsync("binding_unavailable", ct).ConfigureAwait(false);
            return null;
        }
        // A tool that was removed or is now disallowed fails the replay with authority_changed,
        // not with an exception.
        if (!_tools.TryGetValue(step.ToolId, out var tool) ||
            !_context.AllowTool(tool, arguments))
        {
            await FailReplayAsync("authority_changed", ct).ConfigureAwait(false);
            return null;
        }
        // The precondition hook is optional. When it is absent, every step is treated as
        // satisfied.
        if (_context.CheckPreconditionAsync is not null &&
            !await _context.CheckPreconditionAsync(step, arguments, ct).ConfigureAwait(false))
        {
            await FailReplayAsync("precondition_failed", ct).ConfigureAwait(false);
            return null;
        }
        return (step.ToolId, arguments);
    }

    public async Task RecordAsync(AgentProcedureToolReceipt receipt,
                                  CancellationToken ct = default)
    {
        // The gate is waited on before the try, so a cancelled wait never releases a permit it did
        // not take.
        await _receiptGate.WaitAsync(ct).ConfigureAwait(false);
        try { await RecordCoreAsync(receipt, ct).ConfigureAwait(false); }
        finally { _receiptGate.Release(); }
    }

    public async Task BeforeDispatchAsync(
        string invocationId,
        CancellationToken ct = default,
        Guid? inspectionId = null,
        string? inspectionLabel = null)
    {
        // Outside VerifiedCompletion no checkpoint is written and nothing is tracked.
        if (!ProtectsEffects) return;
        await _receiptGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_stopReason is not null)
                throw new InvalidOperationException("Procedure outcome inspection is required before dispatch.");
            // A label needs an inspection id and must be 1 to 160 characters with no control
            // characters.
            if (inspectionLabel is not null && (!inspectionId.HasValue ||
                 inspectionLabel.Length == 0 || inspectionLabel.Length > 160 ||
                 inspectionLabel.Any(char.IsControl)))
                throw new ArgumentException("Invalid physical operation label.");
            // The outcome_uncertain marker is committed before the tool runs. If no receipt ever
            // arrives, StartAsync finds that marker and stops the next run.
            await WriteIntentCheckpointAsync("outcome_uncertain", ct, inspectionId,
                inspectionLabel: inspectionLabel).ConfigureAwait(false);
            // The invocation is tracked only after the commit. A failed commit throws above, so
            // the caller must not dispatch.
            _pendingDispatches.Add(invocationId); _hasIntentHistory = true;
        }
        finally { _receiptGate.Release(); }
    }

    private async Task WriteIntentCheckpointAsync(
        string code, CancellationToken ct, Guid? inspectionId = null,
        AgentProcedureVerification? effectInspection = null, string? inspectionLabel = null)
    {
        // With nothing stored, it starts from an empty history at version 0.
        var history = _history ?? new AgentProcedureHistory(
            _context.Key, 0, null, []);
        // Finds this run's earlier checkpoint. It is null on the first write.
        var existing = history.Revisions.SingleOrDefault(r => r.Id == _intentCheckpointId);
        // Skips the write when the code and any supplied inspection values already match. For
        // example, a second dispatch with the same code and no inspection id does not bump the
        // version.
        if (existing?.FailureCode == code && (inspectionId is null ||
            existing.InspectionId == inspectionId) && (effectInspection is null ||
            existing.EffectInspection == effectInspection))
            return;
        var id = existing?.Id ?? Guid.NewGuid();
        // On the first write, the active revision is rejected with the same code and a new
        // step-less rejected marker is appended with that revision as its parent.
        var revisions = existing is null
            ? history.Revisions
                .Select(r => r.Id == history.ActiveRevisionId
                    ? r with { State = AgentProcedureRevisionState.Rejected,
                               FailureCode = code }
                    : r)
                .Append(new AgentProcedureRevision(
                    id, history.ActiveRevisionId, _context.BindingFingerprint,
                    _toolFingerprint, [], DateTimeOffset.UtcNow,
                    AgentProcedureRevisionState.Rejected,
                    null, code) { InspectionId = inspectionId,
                                 InspectionLabel = inspectionLabel })
                .ToArray()
            : history.Revisions
                .Select(r => r.Id == id
                    ? r with { FailureCode = code,
                               InspectionId = inspectionId ?? r.InspectionId,
                               InspectionLabel = inspectionId is null
                                   ? r.InspectionLabel : inspectionLabel,
                               EffectInspection = effectInspection }
                    : r)
                .ToArray();
        // The version goes up by exactly one, and clearing ActiveRevisionId takes any replayed
        // revision out of service until completion restores it.
        var saved = history with { Version = history.Version + 1, ActiveRevisionId = null,
                                   Revisions = revisions };
        // Losing the exchange means another writer moved the history. The run stops and throws so
        // the pending dispatch does not happen.
        if (!await _context.Store.CompareExchangeAsync(_context.Key, history.Version, saved,
            ct).ConfigureAwait(false))
        {
            _stopReason = "The procedure changed before dispatch. No new action was started; inspect the current task state before continuing.";
            throw new InvalidOperationException("Procedure dispatch checkpoint was not committed.");
        }
        _history = saved;
        // Recording the id makes later codes update this marker, and adding it to the owned set
        // lets completion mark it inspected.
        _intentCheckpointId = id;
        _ownedCheckpoints.Add(id);
    }

    /// <summary>
    /// Called when every announced dispatch returned without a successful side effect. The marker
    /// becomes outcome_inspected, proven by a SHA-256 hash of the serialized receipts.
    /// </summary>
    private async Task ResolveNoActionIntentAsync(CancellationToken ct)
    {
        if (_intentCheckpointId is not { } id || _history is null) return;
        var proof = new AgentProcedureVerification(
            "physical-outcome-known-v1",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_receipts)))),
            DateTimeOffset.UtcNow);
        var replacement = _history with
        {
            Version = _history.Version + 1,
            Revisions = _history.Revisions.Select(r => r.Id == id
                ? r with { FailureCode = "outcome_inspected",
                           Verification = proof }
                : r).ToArray()
        };
        // Unlike the pre-dispatch write, losing this exchange stops the run but does not throw,
        // because nothing is about to be dispatched.
        if (!await _context.Store.CompareExchangeAsync(
            _context.Key, _history.Version, replacement, ct).ConfigureAwait(false))
        {
            _stopReason =
                "The physical action receipt could not be reconciled with the current procedure. Inspect its outcome before continuing.";
            return;
        }
        _history = replacement;
        // Clearing the id keeps later receipts from reconciling this marker again.
        _intentCheckpointId = null;
    }

    private async Task RecordCoreAsync(AgentProcedureToolReceipt receipt, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The receipt is stored before any checks, so even an uncertain one counts as evidence and
        // as a PriorResult index.
        _receipts.Add(receipt);
        if (receipt.InvocationId is { } invocationId)
            _pendingDispatches.Remove(invocationId);
        if (ProtectsEffects && !receipt.IsError && receipt.WasDispatched && receipt.MayHaveSideEffects)
            _hasEffectCheckpoint = true;
        // An OutcomeUncertain of null is treated like true. A failed, side-effecting dispatch
        // without a definite "no change" stops the run, disables replay, and marks the checkpoint
        // as uncertain.
        if (ProtectsEffects && receipt.IsError && receipt.WasDispatched &&
            receipt.MayHaveSideEffects && receipt.OutcomeUncertain != false)
        {
            _stopReason = "A tool may have changed external or local state without a confirmed result. Inspect that outcome before continuing; the procedure will not repeat it.";
            _hasUncertainOutcome = true;
            _disabled = true;
            _context.Reject();
            await WriteIntentCheckpointAsync("outcome_uncertain", ct).ConfigureAwait(false);
            // Returns before the cursor logic, so an uncertain step is never counted as done.
            return;
        }
        // Reconciliation waits for the last pending dispatch. With announced ids a and b, the
        // receipt for a leaves {b} pending, and only the receipt for b reconciles.
        if (ProtectsEffects && !_hasUncertainOutcome &&
            _intentCheckpointId is not null && _pendingDispatches.Count == 0)
        {
            // If any effect succeeded, the marker stays open as effect_checkpoint_required and
            // carries this receipt's EffectInspection only when the host verified completion;
            // otherwise it is resolved as outcome_inspected.
            if (_hasEffectCheckpoint) await WriteIntentCheckpointAsync(
                "effect_checkpoint_required", ct,
                effectInspection: receipt.HostCompletionVerified
                    ? receipt.EffectInspection : null).ConfigureAwait(false);
            else await ResolveNoActionIntentAsync(ct).ConfigureAwait(false);
        }
        if (!IsReplaying) return;
        // Receipts are not matched to replay steps. Any error fails the replay, and any success
        // advances the cursor by one.
        if (receipt.IsError) await FailReplayAsync("tool_failed", ct).ConfigureAwait(false);
        else _cursor++;
    }

    public void Abandon()
    {
        _disabled = true;
        _completed = true;
        _context.Reject();
    }

    /// <summary>Compiles or verifies a revision after the host accepts tool completion.</summary>
    public async Task<string?> TryCompleteAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // There is nothing to complete after completion, after a stop, or with no receipts.
        if (_completed || _stopReason is not null || _receipts.Count == 0) return null;
        // Evidence preparation never returns text here. It only verifies a fully replayed run, and
        // PrepareModelCompletionAsync does any promotion.
        if (_context.Mode == AgentProcedureMode.EvidencePreparation)
        {
            if (IsReplaying && _cursor >= _replay!.Steps.Count)
            {
                var replayProof = new AgentProcedureRunEvidence(
                    _receipts.ToArray(), true, _replay!.Id);
                if (await _context.VerifyAsync(replayProof, ct).ConfigureAwait(false) is null)
                    await FailReplayAsync("verification_failed", ct).ConfigureAwait(false);
                else _replayFinished = true;
            }
            return null;
        }
        // A partial replay cannot complete. Remaining steps must be run first.
        if (IsReplaying && _cursor < _replay!.Steps.Count) return null;
        // Failed calls are left out of compiled steps but stay in the evidence passed to the
        // verifier.
        var successful = _receipts.Where(r => !r.IsError).ToArray();
        if (successful.Length == 0 || successful.Any(r =>
            !_tools.TryGetValue(r.ToolId, out var tool) || !_context.AllowTool(tool, r.Arguments)))
            return null;
        var evidence = new AgentProcedureRunEvidence(_receipts.ToArray(), IsReplaying,
                                                     _replay?.Id);
        // A null proof means not verified. During replay that rejects the revision; otherwise
        // completion is simply declined.
        var proof = await _context.VerifyAsync(evidence, ct).ConfigureAwait(false);
        if (proof is null) {
            if (IsReplaying)
                await FailReplayAsync("verification_failed", ct).ConfigureAwait(false);
            return null;
        }
        if (string.IsNullOrWhiteSpace(proof.VerifierId) || string.IsNullOrWhiteSpace(proof.EvidenceHash))
            throw new InvalidDataException("A procedure verifier must issue an identified receipt.");
        // A blank formatted result returns null without setting _completed, so the caller can try
        // again.
        var formatted = _context.FormatResult(evidence);
        if (string.IsNullOrWhiteSpace(formatted)) return null;
        // Candidates are frozen against this cached version, so applying them fails if the store
        // has moved since.
        var expected = _history;
        if (IsReplaying)
        {
            // The first checkpoint write rejected the replayed revision, so after checkpoints the
            // replay id is restored as active. Without checkpoints nothing is staged and the
            // revision stays active.
            if (_hasIntentHistory) StageEffectsAcceptance(proof, expected!, _replay!.Id);
        }
        else
        {
            // A fresh run compiles its successful receipts, or asks the planner when one is set.
            // Any candidate must still reproduce the recorded arguments before it is promoted.
            var candidate = _context.Planner is null
                ? Compile(_context, _inputs, successful)
                : await _context.Planner.CreateCandidateAsync(_context, evidence, ct).ConfigureAwait(false);
            if (candidate is not null && ValidateCandidate(candidate, successful))
                StagePromotion(CloneSteps(candidate.Steps), proof, expected);
            else if (_hasIntentHistory)
                StageEffectsAcceptance(proof, expected!, null);
        }
        _completed = true;
        return formatted;
    }

    /// <summary>
    /// In evidence preparation, stages the verified prefix of side-effect-free,
    /// host-completed receipts as a new revision before the model completes.
    /// A receipt that may have side effects ends the prefix.
    /// </summary>
    public async Task PrepareModelCompletionAsync(CancellationToken ct = default)
    {
        // Only evidence preparation stages here, and only once per run.
        if (_context.Mode != AgentProcedureMode.EvidencePreparation ||
            _completed || _stopReason is not null) return;
        var prefix = new List<AgentProcedureToolReceipt>();
        // Scans receipts in order. A side-effecting, unknown or disallowed call ends the scan,
        // failed calls are skipped without ending it, and a success without host verification also
        // ends it. For example, [read ok, read error, read ok, write] gives two reads.
        foreach (var receipt in _receipts)
        {
            if (receipt.MayHaveSideEffects ||
                !_tools.TryGetValue(receipt.ToolId, out var tool) ||
                !_context.AllowTool(tool, receipt.Arguments)) break;
            if (!receipt.IsError)
            {
                if (!receipt.HostCompletionVerified) break;
                prefix.Add(receipt);
            }
        }
        AgentProcedureCandidate? candidate = null;
        var compiledCount = 0;
        // Keeps the longest compilable prefix, stopping at the first length that fails. If lengths
        // 1 and 2 compile but 3 does not, the candidate covers two receipts.
        for (var count = 1; count <= prefix.Count; count++)
        {
            var compiled = Compile(_context, _inputs, [.. prefix.Take(count)]);
            if (compiled is null) break;
            candidate = compiled;
            compiledCount = count;
        }
        // After a verified replay, a new revision is only staged when it is longer than the
        // replayed one. With three replayed steps, a three-step candidate is skipped and a
        // four-step one is staged.
        if (candidate is null || (_replayFinished && !_disabled &&
                                  compiledCount <= _replay!.Steps.Count))
            return;
        var receipts = prefix.Take(compiledCount).ToArray();
        // Only the compiled receipts are verified, and they are flagged as a non-replay run.
        var proof = await _context.VerifyAsync(
            new AgentProcedureRunEvidence(receipts, false, _replay?.Id), ct)
            .ConfigureAwait(false);
        if (proof is null || !ValidateCandidate(candidate, receipts)) return;
        var steps = CloneSteps(candidate.Steps);
        var expected = _history;
        StagePromotion(steps, proof, expected);
        // Marking completion here makes TryCompleteAsync return null for the rest of the run.
        _completed = true;
    }

    private void StagePromotion(IReadOnlyList<AgentProcedureStep> steps,
                                AgentProcedureVerification proof,
                                AgentProcedureHistory? expected)
    {
        var revisionId = Guid.NewGuid();
        // The parent is the cached active revision when there is one, else the replayed revision,
        // else whatever was active at start.
        var parent = expected?.ActiveRevisionId ?? _replay?.Id ?? _startingRevision;
        var revision = new AgentProcedureRevision(
            revisionId, parent, _context.BindingFingerprint, _toolFingerprint, steps,
            DateTimeOffset.UtcNow, AgentProcedureRevisionState.Active, proof);
        // Completes this run's checkpoints, demotes any active revision to Superseded, and appends
        // the new revision as the only active one.
        var revisions = CompleteEffectCheckpoints(expected?.Revisions ?? [], proof).Select(r =>
            r.State == AgentProcedureRevisionState.Active
                ? r with { State = AgentProcedureRevisionState.Superseded } : r)
            .Append(revision)
            .ToArray();
        StageAcceptance(
            AgentProcedureAcceptanceCandidateKind.PromoteRevision,
            expected,
            new AgentProcedureHistory(_context.Key, (expected?.Version ?? 0) + 1,
                                      revision.Id, revisions),
            proof);
    }

    private void StageEffectsAcceptance(
        AgentProcedureVerification proof, AgentProcedureHistory expected,
        Guid? restoreRevision)
    {
        // Completes owned checkpoints. When restoreRevision is given, that revision becomes active
        // again with its failure code cleared; null leaves nothing active.
        var revisions = CompleteEffectCheckpoints(expected.Revisions, proof).Select(r =>
            r.Id == restoreRevision
                ? r with { State = AgentProcedureRevisionState.Active, FailureCode = null }
                : r).ToArray();
        StageAcceptance(
            AgentProcedureAcceptanceCandidateKind.ReconcileEffects,
            expected,
            expected with { Version = expected.Version + 1, ActiveRevisionId = restoreRevision,
                            Revisions = revisions },
            proof);
    }

    private void StageAcceptance(
        AgentProcedureAcceptanceCandidateKind kind, AgentProcedureHistory? expected,
        AgentProcedureHistory replacement, AgentProcedureVerification proof)
    {
        // Nothing is written here. The frozen candidate and a delegate that applies it to the
        // store are published for the host to run after it accepts completion.
        var candidate = AgentProcedureAcceptanceCandidate.Freeze(
            kind, expected, replacement, _context.BindingFingerprint, _toolFingerprint, proof
        );
        _context.PendingCandidate = candidate;
        _context.PendingAcceptance = token => candidate.ApplyAsync(_context.Store, token);
    }

    private IEnumerable<AgentProcedureRevision> CompleteEffectCheckpoints(
        IReadOnlyList<AgentProcedureRevision> revisions,
        AgentProcedureVerification proof)
    {
        // Drops outcome_inspected markers with an inspection id beyond the newest 31. With 40 such
        // markers, the 9 oldest are removed. The count is taken from the input list, so markers
        // completed in this call are not counted.
        var expired = revisions.Reverse().Where(r =>
            r.InspectionId is not null && r.Steps.Count == 0 &&
            r.FailureCode == "outcome_inspected" && r.Verification is not null)
            .Skip(31)
            .Select(r => r.Id)
            .ToHashSet();
        // Only open effect markers owned by this run receive the proof; markers from other runs
        // pass through unchanged.
        return revisions.Where(r => !expired.Contains(r.Id))
            .Select(r => _ownedCheckpoints.Contains(r.Id) && r is
                { Steps.Count: 0, FailureCode: "effect_checkpoint_required",
                  Verification: null }
                ? r with { FailureCode = "outcome_inspected", Verification = proof }
                : r);
    }

    private async Task FailReplayAsync(string reason, CancellationToken ct)
    {
        // RepairReason is set first, so in protected mode MayDispatch starts refusing repeats of
        // side effects that already succeeded.
        RepairReason = reason;
        _disabled = true;
        await RejectActiveAsync(reason, ct).ConfigureAwait(false);
    }

    private async Task RejectActiveAsync(string code, CancellationToken ct)
    {
        var history = _history ?? new AgentProcedureHistory(
            _context.Key, 0, null, []);
        var active = history.ActiveRevisionId;
        // With no active revision, only the checkpoint codes still write; a plain replay failure
        // then changes nothing.
        if (active is null && code != "outcome_uncertain" &&
            code != "effect_checkpoint_required")
            return;
        var revisions = history.Revisions.Select(r =>
            r.Id == active
                ? r with { State = AgentProcedureRevisionState.Rejected,
                           FailureCode = code }
                : r)
            .ToArray();
        // The checkpoint codes also append a step-less marker whose parent is the revision just
        // rejected, which StartAsync and RollbackAsync detect.
        if (code is "outcome_uncertain" or "effect_checkpoint_required")
            revisions = revisions.Append(new AgentProcedureRevision(
                Guid.NewGuid(), active, _context.BindingFingerprint, _toolFingerprint,
                [], DateTimeOffset.UtcNow,
                AgentProcedureRevisionState.Rejected, null, code)).ToArray();
        var replacement = history with
        {
            Version = history.Version + 1,
            ActiveRevisionId = null,
            Revisions = revisions
        };
        // A lost exchange stops the run instead of throwing, so the caller of NextAsync or
        // RecordAsync still gets a normal result.
        if (await _context.Store.CompareExchangeAsync(_context.Key, history.Version,
            replacement, ct).ConfigureAwait(false))
            _history = replacement;
        else
            _stopReason = "The procedure changed while its replay was being invalidated. Inspect the current procedure before continuing.";
    }

    /// <summary>Accepts a host's inspection of a physical effect whose receipt was uncertain.</summary>
    public static async Task<bool> ResolveUncertaintyAsync(
        IAgentProcedureStore store, AgentProcedureKey key, long expectedVersion,
        AgentProcedureVerification inspection, CancellationToken ct = default)
    {
        // Succeeds only on the expected version with nothing active, a verifier id and evidence
        // hash present, and an open checkpoint as the newest revision. Otherwise it returns false
        // without writing.
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        if (history?.Version != expectedVersion || history.ActiveRevisionId is not null ||
            string.IsNullOrWhiteSpace(inspection.VerifierId) ||
            string.IsNullOrWhiteSpace(inspection.EvidenceHash) ||
            history.Revisions.LastOrDefault() is not
            { FailureCode: "outcome_uncertain" or "effect_checkpoint_required" } latest) return false;
        // The appended outcome_inspected revision carries the host inspection. The recovery path
        // in StartAsync later requires its verification to equal recovery.Inspection.
        var proof = new AgentProcedureRevision(
            Guid.NewGuid(), latest.Id, latest.BindingFingerprint, latest.ToolFingerprint, [],
            DateTimeOffset.UtcNow, AgentProcedureRevisionState.Rejected,
            inspection, "outcome_inspected");
        return await store.CompareExchangeAsync(key, expectedVersion, history with
        {
            Version = expectedVersion + 1,
            Revisions = history.Revisions.Append(proof).ToArray()
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Reactivates a completion-verified revision after external proof that its tools remain compatible.</summary>
    public static async Task<bool> RollbackAsync(
        IAgentProcedureStore store, AgentProcedureKey key, long expectedVersion,
        Guid revisionId, string bindingFingerprint, string toolFingerprint,
        CancellationToken ct = default)
    {
        var history = await store.GetAsync(key, ct).ConfigureAwait(false);
        // Rollback is refused on version mismatch or while an unresolved checkpoint is the newest
        // revision.
        if (history?.Version != expectedVersion) return false;
        if (history.Revisions.LastOrDefault()?.FailureCode is
            "outcome_uncertain" or "effect_checkpoint_required")
            return false;
        // The target must be verified, have steps, and match both fingerprints. It may currently
        // be rejected or superseded.
        if (history.Revisions.SingleOrDefault(r => r.Id == revisionId) is not
            { Verification: not null, Steps.Count: > 0 } target ||
            target.BindingFingerprint != bindingFingerprint ||
            target.ToolFingerprint != toolFingerprint) return false;
        // The target becomes active with its failure code cleared, and any other active revision
        // is superseded, so at most one stays active.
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
        return await store.CompareExchangeAsync(key, expectedVersion, replacement, ct)
            .ConfigureAwait(false);
    }

    private bool ValidateCandidate(AgentProcedureCandidate candidate,
                                   IReadOnlyList<AgentProcedureToolReceipt> receipts)
    {
        // Steps must line up one to one with receipts, each with the same tool id and only allowed
        // constants.
        if (candidate.Steps.Count != receipts.Count) return false;
        try
        {
            for (var i = 0; i < candidate.Steps.Count; i++)
            {
                var step = candidate.Steps[i];
                if (step.ToolId != receipts[i].ToolId ||
                    !ValidateConstants(step, _context)) return false;
                // Each step is materialized against the inputs and only the earlier receipts. It
                // must reproduce the recorded arguments under the context's equivalence, and a
                // binding error counts as a mismatch.
                var materialized = Materialize(
                    step, _inputs, receipts.Take(i).ToArray());
                if (!_context.Equivalent(materialized, receipts[i].Arguments))
                    return false;
            }
            return true;
        }
        catch (InvalidDataException) { return false; }
    }

    public static string FingerprintTools(IEnumerable<ToolDescriptor> tools)
    {
        // Sorting by ordinal id makes the hash independent of descriptor order. Any change to a
        // listed field, including the description, produces a new fingerprint, and older revisions
        // then stop replaying.
        var signature = JsonSerializer.Serialize(tools.OrderBy(t => t.ToolId, StringComparer.Ordinal)
            .Select(t => new
            {
                t.ToolId, t.OwnerAgentId, t.Description,
                InputType = t.InputType.FullName,
                OutputType = t.OutputType.FullName,
                t.InputSchema, t.SideEffect, t.DataAccess,
                SupportsDispatchPreparation = t.SupportsProcedureEvidencePreparation,
                UsesResolvedSideEffect = t.ResolveSideEffect is not null,
                t.ImplementationFingerprint
            }));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)));
    }

    /// <summary>
    /// Deep-copies the argument templates and the binding list so the staged revision does not
    /// share nodes with planner or compile output.
    /// </summary>
    private static IReadOnlyList<AgentProcedureStep> CloneSteps(
        IReadOnlyList<AgentProcedureStep> steps) =>
        steps.Select(s => new AgentProcedureStep(
            s.ToolId, (JsonObject)s.Arguments.DeepClone(), [.. s.Bindings])).ToArray();

    private static AgentProcedureCandidate? Compile(
        AgentProcedureContext context, JsonObject inputs,
        IReadOnlyList<AgentProcedureToolReceipt> receipts)
    {
        var steps = new List<AgentProcedureStep>();
        // Every input node with its JSON pointer, root included, is searched for each argument
        // value.
        var inputValues = Walk(inputs).ToArray();
        for (var index = 0; index < receipts.Count; index++)
        {
            var receipt = receipts[index];
            var args = (JsonObject)receipt.Arguments.DeepClone();
            var bindings = new List<AgentProcedureBinding>();
            // Each node is bound, split into children, or kept as a literal. If it equals exactly
            // one input value it binds to that input, else to the nearest earlier result that
            // holds exactly one match. Objects and arrays recurse, and a leaf needs AllowLiteral,
            // which is false when the hook is missing.
            bool Traverse(JsonNode? node, string target)
            {
                var inputMatches = inputValues.Where(p =>
                    p.Value is not null && context.Equivalent(p.Value, node)).ToArray();
                // Two equal input values make the input match ambiguous, and the search moves on
                // to prior results.
                if (inputMatches.Length == 1)
                {
                    bindings.Add(new(target, AgentProcedureValueSource.Input,
                        inputMatches[0].Pointer));
                    return true;
                }
                for (var prior = index - 1; prior >= 0; prior--)
                {
                    var matches = Walk(receipts[prior].Result!).Where(p =>
                        p.Value is not null && context.Equivalent(p.Value, node)).ToArray();
                    if (matches.Length == 1)
                    {
                        bindings.Add(new(target, AgentProcedureValueSource.PriorResult,
                            matches[0].Pointer, prior));
                        return true;
                    }
                    // An earlier result with several matches ends the backward search instead of
                    // reaching older results.
                    if (matches.Length != 0) break;
                }
                if (node is JsonObject obj)
                    return obj.All(p => Traverse(
                        p.Value, target + "/" + Escape(p.Key)));
                if (node is JsonArray arr)
                    return arr.Select((v, i) => (v, i)).All(
                        p => Traverse(p.v, target + "/" + p.i));
                return context.AllowLiteral?.Invoke(
                    receipt.ToolId, target, node) ?? false;
            }
            // A single value that cannot be explained fails the whole compile.
            if (!Traverse(args, "")) return null;
            JsonNode reusable = args;
            // Bound positions are nulled but kept in the template, because Set only replaces
            // existing properties or elements. For example, args {"id":"42"} with input
            // {"ticket":"42"} become template {"id":null} bound to /ticket. A root binding nulls
            // the whole template, which then becomes an empty object.
            foreach (var binding in bindings)
                Set(ref reusable, binding.TargetPointer, null);
            steps.Add(new(receipt.ToolId,
                reusable as JsonObject ?? new JsonObject(), bindings));
        }
        return new AgentProcedureCandidate(steps);
    }

    private static bool ValidateConstants(AgentProcedureStep step,
                                          AgentProcedureContext context)
    {
        // Targets must be distinct and not nested inside each other, and a root binding cannot be
        // combined with any other binding.
        var bound = step.Bindings.Select(b => b.TargetPointer).ToArray();
        if (bound.Distinct(StringComparer.Ordinal).Count() != bound.Length) return false;
        foreach (var outer in bound)
            foreach (var inner in bound)
                if (outer != inner && (outer.Length == 0 ||
                    inner.StartsWith(outer + "/", StringComparison.Ordinal))) return false;
        // Every leaf under a bound pointer must be a null placeholder, and every other leaf must
        // be an allowed literal. An object with no leaves passes.
        return Walk(step.Arguments)
            .Where(p => p.Value is not JsonObject and not JsonArray)
            .All(p => bound.Any(b => b.Length == 0 || p.Pointer == b ||
                                     p.Pointer.StartsWith(b + "/",
                                         StringComparison.Ordinal))
                ? p.Value is null
                : context.AllowLiteral?.Invoke(step.ToolId, p.Pointer, p.Value) ?? false);
    }

    private static JsonObject Materialize(AgentProcedureStep step,
                                          JsonObject inputs,
                                          IReadOnlyList<AgentProcedureToolReceipt> prior)
    {
        // Each binding's value is deep-cloned into a fresh copy of the template, so the stored
        // step and its sources are never shared.
        var args = step.Arguments.DeepClone();
        foreach (var binding in step.Bindings)
        {
            // Input bindings must have no step index, and result bindings need an index inside the
            // prior list. Any other combination throws.
            JsonNode source = binding.Source switch
            {
                AgentProcedureValueSource.Input when binding.StepIndex is null => inputs,
                AgentProcedureValueSource.PriorResult
                    when binding.StepIndex is { } i && i >= 0 && i < prior.Count
                        => prior[i].Result!,
                _ => throw new InvalidDataException("Invalid procedure binding.")
            };
            Set(ref args, binding.TargetPointer,
                Get(source, binding.SourcePointer)?.DeepClone());
        }
        // A root binding can replace the template with a non-object, which is rejected here.
        return args as JsonObject ??
            throw new InvalidDataException("Procedure arguments must be an object.");
    }

    private static IEnumerable<(string Pointer, JsonNode? Value)> Walk(
        JsonNode? value, string pointer = "")
    {
        // Yields each node pre-order with an RFC 6901 pointer, starting at the root as "".
        yield return (pointer, value);
        if (value is JsonObject obj) foreach (var child in obj)
            foreach (var item in Walk(child.Value, pointer + "/" + Escape(child.Key)))
                yield return item;
        if (value is JsonArray arr) for (var i = 0; i < arr.Count; i++)
            foreach (var item in Walk(arr[i], pointer + "/" + i))
                yield return item;
    }

    /// <summary>
    /// Replacing ~ first keeps the ~ added for / from being escaped again. For example, "a/b"
    /// becomes "a~1b".
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("~", "~0").Replace("/", "~1");

    private static string[] Parts(string pointer)
    {
        if (pointer.Length == 0) return [];
        if (!pointer.StartsWith('/'))
            throw new InvalidDataException("Invalid JSON pointer.");
        // Every ~ must be followed by 0 or 1, and a trailing ~ is rejected.
        for (var i = 0; i < pointer.Length; i++)
            if (pointer[i] == '~' && (++i >= pointer.Length ||
                (pointer[i] != '0' && pointer[i] != '1')))
                throw new InvalidDataException("Invalid JSON pointer escape.");
        // ~1 is unescaped before ~0, so "~01" decodes to the literal "~1" and not to "/".
        return [.. pointer[1..].Split('/').Select(
            p => p.Replace("~1", "/").Replace("~0", "~"))];
    }

    private static JsonNode? Get(JsonNode? root, string pointer)
    {
        var current = root;
        foreach (var part in Parts(pointer))
            current = current switch
            {
                JsonObject o when o.TryGetPropertyValue(part, out var v) => v,
                JsonArray a when int.TryParse(part, out var i) &&
                               i >= 0 && i < a.Count => a[i],
                _ => throw new InvalidDataException("Procedure source no longer exists.")
            };
        return current;
    }

    private static void Set(ref JsonNode? root, string pointer, JsonNode? value)
    {
        var parts = Parts(pointer);
        // The empty pointer replaces the root itself.
        if (parts.Length == 0) { root = value; return; }
        // Parts unescaped the segments, so the parent path is escaped again before Get walks it.
        var parent = parts.Length == 1 ? root :
            Get(root, "/" + string.Join('/', parts[..^1].Select(Escape)));
        // Only an existing property or an in-range element is replaced. Nothing is ever added, so
        // the template must already contain the target.
        if (parent is JsonObject obj && obj.ContainsKey(parts[^1]))
            obj[parts[^1]] = value;
        else if (parent is JsonArray arr && int.TryParse(parts[^1], out var i) &&
                 i >= 0 && i < arr.Count) arr[i] = value;
        else throw new InvalidDataException("Invalid procedure target.");
    }
}
