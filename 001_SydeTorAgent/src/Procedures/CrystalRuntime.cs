/*
 * Runs the lifecycle of stored tool procedures for one agent id: importing, exporting, learning,
 * replaying, rolling back, clearing barriers and dry-running Pre-Flight. Every stored entry point
 * reads the procedure history for a scope, agent and slug key from the store. It then refuses to
 * go on while an unresolved barrier is present, checks fingerprint drift and runs the shared
 * Pre-Flight checks before it hands an ExecutionState to the step loop. Each history change is a
 * new immutable history with Version + 1, written by CompareExchangeAsync against the version that
 * was read, so a concurrent writer turns the call into a cas_conflict instead of being
 * overwritten. Caller errors (bad input, missing confirmation) leave the history unchanged.
 * Procedure faults reject the active revision and return a repair packet.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Orchestrates the strict native Crystal v1 loop over the existing procedure substrate:
/// validate → host-resolve → Pre-Flight → materialize → normalize → dispatch → Post-Flight
/// → host verify → envelope → finalize. The caller never supplies tool arguments.
/// </summary>
public sealed partial class CrystalRuntime
{
    /// <summary>
    /// The agent id is the middle part of every key, so runtimes built with different agent ids
    /// keep separate histories even for the same scope and slug.
    /// </summary>
    public const string DefaultAgentId = "crystal";

    /// <summary>
    /// The only persistence. Reads use GetAsync, and every write goes through CompareExchangeAsync
    /// with the version that was last read.
    /// </summary>
    private readonly IAgentProcedureStore _store;
    private readonly string _agentId;

    /// <summary>
    /// Both arguments are checked at construction, so KeyFor only has to validate the scope and
    /// slug it is given.
    /// </summary>
    public CrystalRuntime(IAgentProcedureStore store, string agentId = DefaultAgentId)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        _agentId = agentId;
    }

    /// <summary>
    /// Builds the store key from the caller's scope, this runtime's fixed agent id and the slug.
    /// Every public method goes through this, so all of them address histories of the same agent.
    /// </summary>
    public AgentProcedureKey KeyFor(string scopeId, string slug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        return new AgentProcedureKey(scopeId, _agentId, slug);
    }

    // ── Import / export ──────────────────────────────────────────────────────

    /// <summary>Imports an untrusted Crystal. The result is never immediately Active.</summary>
    public async Task<CrystalImportResult> ImportUntrustedAsync(
        string scopeId,
        string crystalJson,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ct.ThrowIfCancellationRequested();

        // A document that fails to parse returns before the store is touched, so the result
        // carries version 0 and an empty env-name list. The first validation failure code is used,
        // or schema_invalid when none is given.
        if (!CrystalCodec.TryParse(crystalJson, out var doc, out var validation))
        {
            return new CrystalImportResult(false, null, 0,
                validation.FirstFailureCode ?? "schema_invalid",
                validation.Errors,
                Array.Empty<string>());
        }

        // Lists every distinct env_present precondition name the document declares, without
        // looking at the environment. For example, preconditions [env A, env A, env B, file x]
        // give ["A", "B"], and a null precondition list gives an empty array. The list is returned
        // on every outcome after parsing.
        var missingEnv = doc.Preconditions?
            .Where(p => p.Kind == CrystalPreconditionKind.EnvPresent && !string.IsNullOrEmpty(p.Name))
            .Select(p => p.Name!).Distinct(StringComparer.Ordinal).ToArray() ?? Array.Empty<string>();

        var key = KeyFor(scopeId, doc.Slug);
        var existing = await _store.GetAsync(key, ct).ConfigureAwait(false);
        // A barrier is only reported when the history exists, so existing is non-null here.
        // Importing is refused until ResolveUncertaintyAsync clears the barrier.
        if (TryGetUnresolvedBarrier(existing, out var barrierCode))
        {
            return new CrystalImportResult(false, null, existing!.Version, barrierCode,
                new[] { $"Cannot import while an unresolved '{barrierCode}' barrier is present." }, missingEnv);
        }

        // The stored definition is the codec's re-serialization of the parsed document, not the
        // caller's raw text, so whitespace and key order in the input do not survive.
        var definitionJson = CrystalCodec.Serialize(doc);
        // The candidate's parent is whatever revision is active now. Its fingerprints are empty,
        // it has no verification and its failure code is unverified, which is exactly what
        // ReplayAsync checks when it reports an unverified import. It is never made active here.
        var candidate = new AgentProcedureRevision(
            Guid.NewGuid(),
            existing?.ActiveRevisionId,
            BindingFingerprint: string.Empty,
            ToolFingerprint: string.Empty,
            Steps: ProjectSteps(doc),
            CreatedAt: DateTimeOffset.UtcNow,
            State: AgentProcedureRevisionState.Candidate,
            Verification: null,
            FailureCode: "unverified")
        {
            CrystalDefinitionJson = definitionJson,
        };

        // A first import starts from an empty history at version 0 with no active revision, so the
        // stored history becomes version 1.
        var history = existing ?? new AgentProcedureHistory(key, 0L, null, Array.Empty<AgentProcedureRevision>());
        // The candidate is appended as the newest revision and the active revision id is kept as
        // it was, so an already verified revision keeps serving replays.
        var replacement = history with
        {
            Version = history.Version + 1,
            ActiveRevisionId = history.ActiveRevisionId,
            Revisions = [.. history.Revisions, candidate],
        };

        // The write only lands if the stored version still equals the one that was read. For
        // example, if version 4 was read, version 5 is written only while the store still holds 4.
        // Otherwise nothing is stored and the result reports the version that was read.
        var swapped = await _store.CompareExchangeAsync(key, history.Version, replacement, ct).ConfigureAwait(false);
        if (!swapped)
        {
            return new CrystalImportResult(false, null, history.Version, "cas_conflict",
                new[] { "Concurrent modification detected while storing untrusted Crystal import." }, missingEnv);
        }

        // The new version is returned so the caller can pass it as expectedVersion to the next
        // learn, replay or rollback.
        return new CrystalImportResult(true, candidate.Id, replacement.Version, null, Array.Empty<string>(), missingEnv);
    }

    /// <summary>Exports the portable Crystal JSON for a slug, defaulting to the active revision.</summary>
    public async Task<string?> ExportPortableAsync(
        string scopeId,
        string slug,
        CancellationToken ct = default,
        Guid? revisionId = null,
        bool indented = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        ct.ThrowIfCancellationRequested();

        // Export never writes. A missing history, a missing target revision or a revision without
        // a stored definition all give null rather than an error.
        var history = await _store.GetAsync(KeyFor(scopeId, slug), ct).ConfigureAwait(false);
        if (history is null)
        {
            return null;
        }

        // An explicit revisionId overrides the active one, so rejected or candidate revisions can
        // also be exported as long as they carry a definition.
        var targetId = revisionId ?? history.ActiveRevisionId;
        if (targetId is null)
        {
            return null;
        }

        // SingleOrDefault returns null when the id is not in the history and throws if two
        // revisions share an id.
        var revision = history.Revisions.SingleOrDefault(r => r.Id == targetId);
        if (revision?.CrystalDefinitionJson is null)
        {
            return null;
        }

        // Return the semantic canonical form, not the raw stored bytes.
        var raw = CrystalCodec.ParseAndValidate(revision.CrystalDefinitionJson);
        return CrystalCodec.Serialize(raw, indented);
    }

    // ── Learn + verify / replay / resolution / rollback ──

    /// <summary>
    /// Learns a host-authored Crystal from a live dispatch, or re-verifies an existing
    /// candidate, and finalizes it through the strict v1 layer-3 loop.
    /// </summary>
    public async Task<CrystalRunResult> LearnAndVerifyAsync(
        string scopeId,
        CrystalDocument document,
        JsonObject runtimeInputs,
        ICrystalHost host,
        CancellationToken ct = default,
        long? expectedVersion = null,
        Guid? parentRevisionId = null,
        bool confirmed = false,
        string? learnedTrigger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(host);
        ct.ThrowIfCancellationRequested();

        // Learning validates the caller-supplied document in memory before any store read, so
        // invalid documents never affect the history.
        var validation = CrystalCodec.Validate(document);
        if (!validation.IsValid)
        {
            return new CrystalRunResult(Success: false,
                FailureCode: validation.FirstFailureCode ?? "schema_invalid",
                FailureMessage: string.Join("; ", validation.Errors));
        }

        var key = KeyFor(scopeId, document.Slug);
        var history = await _store.GetAsync(key, ct).ConfigureAwait(false);
        // A missing history counts as version 0, so expectedVersion 0 means the slug must not have
        // been stored yet.
        var version = history?.Version ?? 0L;
        // This check only compares against the version read just above. It takes no lock, so a
        // writer can still change the history before the next CompareExchangeAsync.
        if (expectedVersion is { } expected && version != expected)
        {
            return new CrystalRunResult(false, "version_conflict",
                $"Expected history version {expected} but found {version}.", false, history?.ActiveRevisionId, version);
        }

        // A barrier blocks learning even for a new document. The repair packet is built from the
        // submitted document with no failed revision id.
        if (TryGetUnresolvedBarrier(history, out var barrier))
        {
            return new CrystalRunResult(false, barrier,
                $"Unresolved '{barrier}' barrier blocks learning until resolved via ResolveUncertaintyAsync.",
                false, null, version,
                RepairPacket: BuildRepairPacket(document, null, barrier, null, null, Array.Empty<CrystalStepOutcome>()));
        }

        // The binding fingerprint always succeeds. The tool fingerprint fails only when a step
        // names a tool the host catalog does not have, and that is reported as
        // tool_schema_changed.
        if (!TryComputeFingerprints(document, scopeId, host, out var bindingFingerprint, out var toolFingerprint, out var toolError))
        {
            return new CrystalRunResult(false, "tool_schema_changed", toolError, false,
                history?.ActiveRevisionId, version,
                RepairPacket: BuildRepairPacket(document, history?.ActiveRevisionId, "tool_schema_changed", null, null,
                    Array.Empty<CrystalStepOutcome>()));
        }

        // Full Pre-Flight through allowedSideEffects, command safety, and per-step authorization.
        var preflight = await RunPreFlightChecks3To7Async(document, runtimeInputs, host, confirmed, ct).ConfigureAwait(false);
        // A failed Pre-Flight during learning never touches the history. Caller errors get no
        // repair packet, because the document itself is not at fault.
        if (!preflight.Passed)
        {
            return new CrystalRunResult(
                Success: false,
                FailureCode: preflight.FailureCode!,
                FailureMessage: preflight.FailureMessage,
                IsCallerError: preflight.IsCallerError,
                FailedRevisionId: history?.ActiveRevisionId,
                HistoryVersion: version,
                RepairPacket: preflight.IsCallerError ? null : BuildRepairPacket(document, history?.ActiveRevisionId,
                    preflight.FailureCode!, preflight.FailedStepIndex, preflight.FailedStepId, Array.Empty<CrystalStepOutcome>()));
        }

        // Dispatch → Post-Flight → envelope → host verify → finalize.
        var parent = parentRevisionId ?? history?.ActiveRevisionId ?? history?.Revisions.LastOrDefault(
            r => r.Steps.Count > 0 && r.Verification is not null)?.Id;

        // The parent is the explicit parentRevisionId, else the current active revision, else the
        // most recent revision that has steps and a verification. Before dispatch, ExecutionState
        // gathers what Pre-Flight produced (resolved inputs, pre-materialized arguments, effective
        // side effects and precondition baselines). An empty version-0 history stands in when
        // nothing is stored yet.
        var executionState = new ExecutionState(
            Key: key,
            IsReplay: false,
            Document: document,
            BindingFingerprint: bindingFingerprint,
            ToolFingerprint: toolFingerprint,
            ActiveRevisionId: history?.ActiveRevisionId,
            ParentRevisionId: parent,
            History: history ?? new AgentProcedureHistory(key, 0, null, Array.Empty<AgentProcedureRevision>()),
            ResolvedInputs: preflight.ResolvedInputs!,
            PreMaterializedArgs: preflight.PreMaterializedArgs!,
            EffectiveAllowedSideEffects: preflight.EffectiveAllowedSideEffects!,
            EvaluatedBaselines: preflight.EvaluatedBaselines!)
        {
            // Only learning records a trigger. ReplayAsync leaves it null.
            LearnedTrigger = learnedTrigger,
        };

        // Dispatch, Post-Flight, verification and the final history write all happen in
        // ExecuteStepsAndFinalizeAsync, using this state.
        return await ExecuteStepsAndFinalizeAsync(executionState, host, ct).ConfigureAwait(false);
    }

    /// <summary>Replays the active verified revision with fresh runtime inputs.</summary>
    public async Task<CrystalRunResult> ReplayAsync(
        string scopeId,
        string slug,
        JsonObject runtimeInputs,
        ICrystalHost host,
        CancellationToken ct = default,
        long? expectedVersion = null,
        bool confirmed = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        ArgumentNullException.ThrowIfNull(host);
        ct.ThrowIfCancellationRequested();

        var key = KeyFor(scopeId, slug);
        var history = await _store.GetAsync(key, ct).ConfigureAwait(false);
        var version = history?.Version ?? 0L;
        if (expectedVersion is { } expected && version != expected)
        {
            return new CrystalRunResult(false, "version_conflict",
                $"Expected history version {expected} but found {version}.", false, history?.ActiveRevisionId, version);
        }

        // The barrier check comes before the null check because TryGetUnresolvedBarrier already
        // returns false for a missing history.
        if (TryGetUnresolvedBarrier(history, out var barrier))
        {
            // The barrier revision itself has no definition, so the repair packet is built from
            // the most recent verified document, if one can be parsed.
            var (lastDoc, lastRevId) = TryLoadLatestVerifiedDocument(history);
            return new CrystalRunResult(false, barrier,
                $"Unresolved '{barrier}' barrier blocks replay until resolved via ResolveUncertaintyAsync.",
                false, null, version,
                RepairPacket: lastDoc != null ? BuildRepairPacket(lastDoc, lastRevId, barrier, null, null,
                    Array.Empty<CrystalStepOutcome>()) : null);
        }

        if (history is null)
        {
            return new CrystalRunResult(false, "not_found", $"No Crystal found for slug '{slug}'.",
                false, null, 0L);
        }

        // No active revision has two causes. A history holding only an imported, unverified
        // candidate gives unverified. A history whose verified revision was rejected, or which has
        // nothing usable, gives no_active_revision.
        if (history.ActiveRevisionId is null)
        {
            var hasVerified = history.Revisions.Any(r => r.Verification is not null && r.Steps.Count > 0);
            var hasCandidate = history.Revisions.Any(r => r.State == AgentProcedureRevisionState.Candidate && r.Verification is null);
            var code = !hasVerified && hasCandidate ? "unverified" : "no_active_revision";
            var message = code == "unverified"
                ? $"Crystal '{slug}' is an unverified import and cannot execute until explicitly approved and verified."
                : $"Crystal '{slug}' has no active verified revision.";
            return new CrystalRunResult(false, code, message, false, null, version);
        }

        // The active revision must be in the Active state, carry a verification receipt and hold a
        // definition. Failing any of these returns unverified without changing the history.
        var activeRevision = history.Revisions.SingleOrDefault(r => r.Id == history.ActiveRevisionId);
        if (activeRevision?.State != AgentProcedureRevisionState.Active ||
            activeRevision.Verification is null ||
            activeRevision.CrystalDefinitionJson is null)
        {
            return new CrystalRunResult(false, "unverified",
                $"Active revision for '{slug}' is missing host verification or portable definition.",
                false, history.ActiveRevisionId, version);
        }

        // A stored definition that no longer parses rejects the active revision. If that CAS write
        // loses, the result is cas_conflict and reports the version that was read, because
        // RejectActiveRevisionAsync hands back the original history.
        if (!CrystalCodec.TryParse(activeRevision.CrystalDefinitionJson, out var document, out var parseValidation))
        {
            var (rejected, nextHistory) = await RejectActiveRevisionAsync(history, activeRevision.Id,
                parseValidation.FirstFailureCode ?? "schema_invalid", ct).ConfigureAwait(false);
            return new CrystalRunResult(false, rejected ? (parseValidation.FirstFailureCode ?? "schema_invalid") : "cas_conflict",
                rejected ? string.Join("; ", parseValidation.Errors) : "Concurrent modification prevented rejecting invalid active revision.",
                false, activeRevision.Id, nextHistory.Version);
        }

        // The binding fingerprint is recomputed from the current host verifier id, the scope and
        // the stored document's slug and mode. Any change in these means the revision was verified
        // under a different binding, and it is rejected as binding_changed.
        var bindingFingerprint = CrystalJcsCanonicalizer.ComputeBindingFingerprint(
            host.VerifierId, scopeId, document.Slug, document.Mode);
        if (!string.Equals(activeRevision.BindingFingerprint, bindingFingerprint, StringComparison.Ordinal))
        {
            var (rejected, nextHistory) = await RejectActiveRevisionAsync(history, activeRevision.Id, "binding_changed", ct).ConfigureAwait(false);
            return new CrystalRunResult(false, rejected ? "binding_changed" : "cas_conflict",
                rejected ? "Crystal bindingFingerprint no longer matches the current host scope/verifier/mode." : "Concurrent modification prevented rejecting drifted active revision.",
                false, activeRevision.Id, nextHistory.Version,
                RepairPacket: rejected ? BuildRepairPacket(document, activeRevision.Id, "binding_changed", null, null,
                    Array.Empty<CrystalStepOutcome>()) : null);
        }

        // A tool missing from the catalog and a changed tool descriptor are both treated as
        // tool_schema_changed. toolFingerprintError is only set in the first case, so the second
        // uses the generic message.
        if (!TryComputeFingerprints(document, scopeId, host, out _, out var toolFingerprint, out var toolFingerprintError)
            || !string.Equals(activeRevision.ToolFingerprint, toolFingerprint, StringComparison.Ordinal))
        {
            var (rejected, nextHistory) = await RejectActiveRevisionAsync(history, activeRevision.Id, "tool_schema_changed", ct).ConfigureAwait(false);
            return new CrystalRunResult(false, rejected ? "tool_schema_changed" : "cas_conflict",
                rejected ? toolFingerprintError ?? "Crystal toolFingerprint no longer matches the host's referenced tools." : "Concurrent modification prevented rejecting drifted active revision.",
                false, activeRevision.Id, nextHistory.Version,
                RepairPacket: rejected ? BuildRepairPacket(document, activeRevision.Id, "tool_schema_changed", null, null,
                    Array.Empty<CrystalStepOutcome>()) : null);
        }

        // Pre-Flight runs again with the fresh runtime inputs, because materialized arguments,
        // host authorization and precondition baselines depend on them and on the current
        // workspace.
        var preflight = await RunPreFlightChecks3To7Async(document, runtimeInputs, host, confirmed, ct).ConfigureAwait(false);
        if (!preflight.Passed)
        {
            // Caller errors such as invalid input or missing confirmation leave the active
            // revision untouched, so a corrected call can replay it.
            if (preflight.IsCallerError)
            {
                return new CrystalRunResult(false, preflight.FailureCode!, preflight.FailureMessage, true,
                    activeRevision.Id, history.Version);
            }

            // Any other Pre-Flight failure, including a failed precondition or a denied
            // authorization that is not flagged as a caller permission error, rejects the active
            // revision. Replay is then blocked until the procedure is learned again or rolled
            // back.
            var (rejected, nextHistory) = await RejectActiveRevisionAsync(history, activeRevision.Id, preflight.FailureCode!, ct).ConfigureAwait(false);
            return new CrystalRunResult(false, rejected ? preflight.FailureCode! : "cas_conflict",
                rejected ? preflight.FailureMessage : "Concurrent modification prevented rejecting drifted active revision.",
                false, activeRevision.Id, nextHistory.Version,
                RepairPacket: rejected ? BuildRepairPacket(document, activeRevision.Id, preflight.FailureCode!,
                    preflight.FailedStepIndex, preflight.FailedStepId, Array.Empty<CrystalStepOutcome>()) : null);
        }

        // A replay's parent is the revision being replayed, and the fingerprints just recomputed
        // are carried into the finalize step.
        var executionState = new ExecutionState(
            Key: key,
            IsReplay: true,
            Document: document,
            BindingFingerprint: bindingFingerprint,
            ToolFingerprint: toolFingerprint!,
            ActiveRevisionId: activeRevision.Id,
            ParentRevisionId: activeRevision.Id,
            History: history,
            ResolvedInputs: preflight.ResolvedInputs!,
            PreMaterializedArgs: preflight.PreMaterializedArgs!,
            EffectiveAllowedSideEffects: preflight.EffectiveAllowedSideEffects!,
            EvaluatedBaselines: preflight.EvaluatedBaselines!);

        return await ExecuteStepsAndFinalizeAsync(executionState, host, ct).ConfigureAwait(false);
    }

    /// <summary>Resolves an unresolved uncertainty barrier from an inspection receipt.</summary>
    public Task<bool> ResolveUncertaintyAsync(
        string scopeId,
        string slug,
        long expectedVersion,
        AgentProcedureVerification inspection,
        CancellationToken ct = default)
    {
        // Delegates entirely to AgentProcedureRuntime with the key of this runtime's agent id. The
        // boolean result comes from there unchanged.
        return AgentProcedureRuntime.ResolveUncertaintyAsync(
            _store, KeyFor(scopeId, slug), expectedVersion, inspection, ct);
    }

    /// <summary>Re-activates a prior revision after recomputing its fingerprints against current host tools.</summary>
    public async Task<bool> RollbackAsync(
        string scopeId,
        string slug,
        long expectedVersion,
        Guid targetRevisionId,
        ICrystalHost host,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        ArgumentNullException.ThrowIfNull(host);
        ct.ThrowIfCancellationRequested();

        var key = KeyFor(scopeId, slug);
        var history = await _store.GetAsync(key, ct).ConfigureAwait(false);
        // Rollback requires the exact current version and returns only a boolean, so a stale
        // version, a missing history and every later failure all look the same to the caller.
        if (history is null || history.Version != expectedVersion)
        {
            return false;
        }

        var target = history.Revisions.SingleOrDefault(r => r.Id == targetRevisionId);
        // Only revisions that carry a stored definition can be rolled back to. Revisions without
        // one, such as checkpoint entries, are refused.
        if (target?.CrystalDefinitionJson is null)
        {
            return false;
        }

        if (!CrystalCodec.TryParse(target.CrystalDefinitionJson, out var document, out _))
        {
            return false;
        }

        // Fingerprints are recomputed against the current host, not copied from the target, and
        // passed on with the expected version. This fails when any referenced tool is missing from
        // the catalog.
        if (!TryComputeFingerprints(document, scopeId, host, out var bindingFingerprint, out var toolFingerprint, out _))
        {
            return false;
        }

        return await AgentProcedureRuntime.RollbackAsync(
            _store, key, expectedVersion, targetRevisionId, bindingFingerprint, toolFingerprint, ct).ConfigureAwait(false);
    }

    // ── Dry-run surface ───

    /// <summary>
    /// Dry-run: validate schema + Pre-Flight steps 3–7 without dispatching any tool.
    /// Does NOT store, replay, or learn.
    /// </summary>
    public static async Task<CrystalRunResult> DryRunPreFlightAsync(
        CrystalDocument document,
        JsonObject runtimeInputs,
        ICrystalHost host,
        CancellationToken ct = default,
        bool confirmed = true)
    {
        // Static and store-free: no history is read or written, so HistoryVersion is always 0.
        // Because confirmed defaults to true, require-confirmation only blocks a dry run when the
        // caller passes false.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(host);
        ct.ThrowIfCancellationRequested();

        var validation = CrystalCodec.Validate(document);
        if (!validation.IsValid)
        {
            return new CrystalRunResult(
                Success: false,
                FailureCode: validation.FirstFailureCode ?? "schema_invalid",
                FailureMessage: string.Join("; ", validation.Errors));
        }

        var preflight = await RunPreFlightChecks3To7Async(document, runtimeInputs, host, confirmed, ct).ConfigureAwait(false);
        if (!preflight.Passed)
        {
            return new CrystalRunResult(
                Success: false,
                FailureCode: preflight.FailureCode!,
                FailureMessage: preflight.FailureMessage,
                IsCallerError: preflight.IsCallerError,
                FailedRevisionId: null,
                HistoryVersion: 0L,
                RepairPacket: preflight.IsCallerError ? null : BuildRepairPacket(
                    document, null, preflight.FailureCode!, preflight.FailedStepIndex,
                    preflight.FailedStepId, Array.Empty<CrystalStepOutcome>()));
        }

        // A passing dry run reports the document's mode as the outcome, with zero dispatched
        // steps.
        var envelope = new CrystalCompletionEnvelope(
            CrystalSlug: document.Slug,
            Outcome: CrystalWireNames.ToWire(document.Mode),
            Success: true,
            Summary: $"Dry run Pre-Flight passed for {document.Name} ({document.Steps.Count} step(s), 0 dispatches).",
            TotalSteps: document.Steps.Count,
            DispatchedSteps: 0);

        return new CrystalRunResult(
            Success: true,
            FailureCode: null,
            FailureMessage: null,
            IsCallerError: false,
            FailedRevisionId: null,
            HistoryVersion: 0L,
            Completion: envelope);
    }

    /// <summary>
    /// Steps 3–7 of the normative Pre-Flight sequence.
    /// Shared by the dry run, learning and replay.
    /// </summary>
    private static async Task<PreFlightResult> RunPreFlightChecks3To7Async(
        CrystalDocument document,
        JsonObject runtimeInputs,
        ICrystalHost host,
        bool confirmed,
        CancellationToken ct)
    {
        // Input validation runs first and is always a caller error. It resolves workspace paths
        // through the host, and its resolved inputs, which include defaults, are what every later
        // check reads.
        if (!CrystalCodec.TryValidateRuntimeInputs(
                document,
                runtimeInputs,
                host.WorkspaceRoot,
                host.ResolveWorkspacePath,
                out var resolvedInputs,
                out var inputFailureCode,
                out var inputError))
        {
            return new PreFlightResult(false, inputFailureCode ?? "invalid_input",
                inputError, IsCallerError: true);
        }

        // The effective allow-list is the document's declared side effects filtered to those the
        // session allows, in document order and without duplicates. When the document declares
        // none, the session list is used as it is. For example, session {read_only, write} with
        // declared {read_only, exec, read_only} gives {read_only}.
        var catalogAllowSet = host.SessionAllowedSideEffects.ToHashSet();
        var declaredAllowedSideEffects = document.Safety?.AllowedSideEffects;
        var effectiveAllowedSideEffects = declaredAllowedSideEffects is null
            ? host.SessionAllowedSideEffects
            : declaredAllowedSideEffects.Where(catalogAllowSet.Contains).Distinct().ToArray();
        var allowedSet = effectiveAllowedSideEffects.ToHashSet();

        // Validate that all params referenced in summaryTemplate exist and are provided.
        if (document.Output is not null)
        {
            // Every summary placeholder must be a declared parameter, which is a document fault.
            // It must also have a resolved value, which is a caller fault because the input was
            // omitted and has no default.
            if (!CrystalTemplateEngine.TryExtractPlaceholders(document.Output.SummaryTemplate, out var tplParams, out var tplExtErr))
            {
                return new PreFlightResult(false, "binding_unavailable", tplExtErr, IsCallerError: false);
            }
            foreach (var pName in tplParams)
            {
                if (document.Parameters is null || !document.Parameters.ContainsKey(pName))
                {
                    return new PreFlightResult(false, "binding_unavailable",
                        $"output.summaryTemplate references unknown parameter '{pName}'.",
                        IsCallerError: false);
                }
                if (!resolvedInputs.ContainsKey(pName))
                {
                    return new PreFlightResult(false, "invalid_input",
                        $"output.summaryTemplate parameter '{pName}' was not provided and has no default.",
                        IsCallerError: true);
                }
            }
        }

        // Keyed by step index. Only steps without prior_result bindings get an entry, because the
        // others can only be materialized once earlier results exist.
        var preMaterialized = new Dictionary<int, (JsonObject MaterializedArgs, CrystalSideEffect Effective)>();

        // Steps are checked in order and the first failure stops Pre-Flight, so FailedStepIndex
        // always names the earliest offending step.
        for (var index = 0; index < document.Steps.Count; index++)
        {
            var step = document.Steps[index];
            // In evidence_preparation mode every declared side effect must be read_only, checked
            // before any tool lookup or materialization.
            if (document.Mode == CrystalMode.EvidencePreparation && step.SideEffect != CrystalSideEffect.ReadOnly)
            {
                return new PreFlightResult(false, "authority_changed",
                    $"Step '{step.Id}' declares '{CrystalWireNames.ToWire(step.SideEffect)}' in evidence_preparation mode.",
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            // The declared side effect must be in the effective allow-list before the tool is even
            // looked up.
            if (!allowedSet.Contains(step.SideEffect))
            {
                return new PreFlightResult(false, "authority_changed",
                    $"Step '{step.Id}' sideEffect '{CrystalWireNames.ToWire(step.SideEffect)}' is not permitted by safety policy.",
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            // The codec's validation is relied on for ToolId being non-null. A tool missing from
            // the catalog is a procedure fault, not a caller fault.
            var tool = host.GetTool(step.ToolId!);
            if (tool is null)
            {
                return new PreFlightResult(false, "tool_schema_changed",
                    $"Step '{step.Id}' tool '{step.ToolId}' is not registered in the host catalog.",
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            // Steps with prior_result bindings cannot be materialized before dispatch;
            // only their catalog classification and static inputs are checked here.
            if (StepHasPriorResultBinding(step))
            {
                // For tools whose side effect the host marks as dynamic, the declared value cannot
                // be compared with the catalog without arguments, so only fixed-classification
                // tools are checked here.
                if (!host.HasDynamicSideEffect(step.ToolId!) && tool.SideEffect != step.SideEffect)
                {
                    return new PreFlightResult(false, "authority_changed",
                        $"Step '{step.Id}' declared sideEffect '{CrystalWireNames.ToWire(step.SideEffect)}' but host catalog classifies '{step.ToolId}' as '{CrystalWireNames.ToWire(tool.SideEffect)}'.",
                        FailedStepIndex: index, FailedStepId: step.Id);
                }
                // Static parts of prior_result steps are still checked: the indices they
                // reference, the input pointers they use and the template slots that come only
                // from inputs.
                if (!TryPreValidatePriorResultStepInputs(document, step, index, resolvedInputs, host, out var prv_failureCode, out var prv_error, out var prv_isCallerError))
                {
                    return new PreFlightResult(false, prv_failureCode, prv_error, IsCallerError: prv_isCallerError,
                        FailedStepIndex: index, FailedStepId: step.Id);
                }
                continue;
            }

            // An empty prior-results list is safe here because steps with prior_result bindings
            // were handled above.
            if (!TryMaterializeStep(
                    document,
                    step,
                    resolvedInputs,
                    Array.Empty<JsonNode?>(),
                    host,
                    out var materializedArgs,
                    out var materializeFailureCode,
                    out var materializeError,
                    out var materializeCallerError))
            {
                return new PreFlightResult(false, materializeFailureCode, materializeError,
                    IsCallerError: materializeCallerError,
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            // Only steps declared as exec get the host command-safety check. It sees the fully
            // materialized arguments, and its message is scrubbed before being returned.
            if (step.SideEffect == CrystalSideEffect.Exec)
            {
                var commandSafetyError = await host.ValidateCommandSafetyAsync(step, materializedArgs, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(commandSafetyError))
                {
                    return new PreFlightResult(false, "authority_changed",
                        $"Command safety check blocked step '{step.Id}': {CrystalResultNormalizer.ScrubMessage(commandSafetyError)}",
                        FailedStepIndex: index, FailedStepId: step.Id);
                }
            }

            // The host classifies the side effect from the actual arguments. It must equal the
            // declared one exactly, so an argument value that would widen a step's effect is
            // caught before dispatch.
            var effective = host.ResolveEffectiveSideEffect(step.ToolId!, materializedArgs);
            if (effective != step.SideEffect)
            {
                return new PreFlightResult(false, "authority_changed",
                    $"Step '{step.Id}' declared sideEffect '{CrystalWireNames.ToWire(step.SideEffect)}' but host resolved '{CrystalWireNames.ToWire(effective)}'.",
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            if (document.Mode == CrystalMode.EvidencePreparation && effective != CrystalSideEffect.ReadOnly)
            {
                return new PreFlightResult(false, "authority_changed",
                    $"Step '{step.Id}' resolved to non-read_only sideEffect in evidence_preparation mode.",
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            if (!allowedSet.Contains(effective))
            {
                return new PreFlightResult(false, "authority_changed",
                    $"Step '{step.Id}' effective sideEffect '{CrystalWireNames.ToWire(effective)}' is not in allowedSideEffects.",
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            // Host authorization gets the final arguments and effective side effect. A denial is a
            // caller error only when the host flags it as a caller permission problem. The
            // fallback message is used when scrubbing returns null.
            var authorization = await host.AuthorizeStepAsync(step, materializedArgs, effective, ct).ConfigureAwait(false);
            if (!authorization.Allowed)
            {
                return new PreFlightResult(false, "authority_changed",
                    CrystalResultNormalizer.ScrubMessage(authorization.Reason) ?? $"Host authorization denied step '{step.Id}'.",
                    IsCallerError: authorization.IsCallerPermissionError,
                    FailedStepIndex: index, FailedStepId: step.Id);
            }

            // Stored arguments are reused at dispatch so the arguments that passed authorization
            // are the ones sent.
            preMaterialized[index] = (materializedArgs, effective);
        }

        // Preconditions are evaluated after every step has passed, in declaration order. Each
        // success adds one baseline, and the list feeds the preconditions fingerprint of the
        // verification receipt.
        var baselines = new List<JsonObject>();
        if (document.Preconditions is { Count: > 0 })
        {
            foreach (var pre in document.Preconditions)
            {
                var (ok, baselineNode, preError) = await EvaluatePreconditionAsync(pre, host, ct).ConfigureAwait(false);
                if (!ok)
                {
                    // A failed precondition is not a caller error, so during replay it rejects the
                    // active revision.
                    return new PreFlightResult(false, "precondition_failed", preError);
                }

                baselines.Add(baselineNode!);
            }
        }

        // Confirmation is checked last, so an unconfirmed run still performs every other check,
        // including hashing precondition files, before it asks for confirmation.
        if ((document.Safety?.RequireConfirmation ?? false) && !confirmed)
        {
            return new PreFlightResult(false, "confirmation_required",
                $"Crystal '{document.Name}' requires explicit confirmation before running.",
                IsCallerError: true);
        }

        return new PreFlightResult(
            Passed: true,
            FailureCode: null,
            FailureMessage: null,
            IsCallerError: false,
            FailedStepIndex: null,
            FailedStepId: null,
            ResolvedInputs: resolvedInputs,
            PreMaterializedArgs: preMaterialized,
            EffectiveAllowedSideEffects: effectiveAllowedSideEffects,
            EvaluatedBaselines: baselines);
    }

    /// <summary>
    /// Chooses one of three history transitions for a failed step. A committed mutation becomes an
    /// effect_checkpoint_required barrier. A pending intent checkpoint without a mutation is
    /// settled. A plain replay failure rejects the active revision. Learning without a checkpoint
    /// leaves the history as it is.
    /// </summary>
    private async Task<CrystalRunResult> HandleStepFailureAsync(
        ExecutionState state,
        int stepIndex,
        string stepId,
        string failureCode,
        string failureMessage,
        IReadOnlyList<CrystalStepOutcome> outcomes,
        CancellationToken ct)
    {
        // The message is scrubbed for the result, and the raw message is used only when scrubbing
        // returns null.
        var effectiveCode = failureCode;
        var scrubbedMessage = CrystalResultNormalizer.ScrubMessage(failureMessage) ?? failureMessage;

        // Once a mutating step has committed, the outcome cannot be undone, so the returned code
        // becomes effect_checkpoint_required and a barrier is recorded that blocks imports,
        // learning and replay until ResolveUncertaintyAsync clears it.
        if (state.HasCommittedMutation)
        {
            effectiveCode = "effect_checkpoint_required";
            if (!await WriteIntentCheckpointAsync(state, "effect_checkpoint_required", null, ct).ConfigureAwait(false))
            {
                return new CrystalRunResult(false, "cas_conflict",
                    "Concurrent CAS conflict prevented recording effect_checkpoint_required barrier.",
                    false, state.StartingActiveRevisionId, state.History.Version,
                    null, null, null, outcomes);
            }
        }
        else if (state.IntentCheckpointId is { } cpId)
        {
            // With a checkpoint written but no committed mutation, the checkpoint takes the step's
            // own failure code. That removes the barrier, because only outcome_uncertain and
            // effect_checkpoint_required count as barriers, unless the failure code is itself one
            // of those.
            var transitionCode = failureCode;
            // Learning puts back the revision that was active before it started. Replay leaves
            // nothing active, because the replayed revision is what failed.
            var restorePriorActive = state.IsReplay
                ? null
                : state.StartingActiveRevisionId;

            var replacement = state.History with
            {
                Version = state.History.Version + 1,
                ActiveRevisionId = restorePriorActive,
                Revisions = [.. state.History.Revisions.Select(r =>
                {
                    if (r.Id == cpId)
                    {
                        return r with { FailureCode = transitionCode };
                    }
                    // The restored revision is made Active again with its failure code cleared,
                    // undoing the rejection WriteIntentCheckpointAsync applied to it.
                    if (restorePriorActive is { } priorId && r.Id == priorId)
                    {
                        return r with { State = AgentProcedureRevisionState.Active, FailureCode = null };
                    }
                    // The starting revision only reaches this branch when nothing was restored,
                    // which in practice means replay. It is rejected with the real failure code if
                    // it had been marked outcome_uncertain.
                    if (state.StartingActiveRevisionId is { } startId && r.Id == startId
                        && r.FailureCode == "outcome_uncertain")
                    {
                        return r with { State = AgentProcedureRevisionState.Rejected, FailureCode = transitionCode };
                    }
                    return r;
                })],
            };

            // If another writer got in, the in-memory state is left as it was and cas_conflict is
            // reported with the version this run last saw.
            if (!await _store.CompareExchangeAsync(state.Key, state.History.Version, replacement, ct).ConfigureAwait(false))
            {
                return new CrystalRunResult(false, "cas_conflict",
                    "Concurrent CAS conflict prevented transitioning pending intent checkpoint.",
                    false, state.StartingActiveRevisionId, state.History.Version,
                    null, null, null, outcomes);
            }

            // The checkpoint is settled, so the id is cleared and a later failure handler will not
            // try to transition it again.
            state.History = replacement;
            state.IntentCheckpointId = null;
        }
        else if (state.IsReplay && state.StartingActiveRevisionId is { } activeId)
        {
            // Replay without any checkpoint simply rejects the revision it was running. Learning
            // without a checkpoint has nothing active of its own to undo.
            var (rejected, history) = await RejectActiveRevisionAsync(
                    state.History,
                    activeId,
                    failureCode,
                    ct)
                .ConfigureAwait(false);
            // RejectActiveRevisionAsync returns the original history when it loses the race, so
            // the state keeps a consistent view either way.
            state.History = history;
            if (!rejected)
            {
                return new CrystalRunResult(false, "cas_conflict",
                    "Concurrent CAS conflict prevented rejecting failed active revision.",
                    false, state.StartingActiveRevisionId, state.History.Version,
                    null, null, null, outcomes);
            }
        }

        // The repair packet includes the outcomes gathered so far, so the failed step and the
        // steps before it can be inspected.
        return new CrystalRunResult(
            false,
            effectiveCode,
            scrubbedMessage,
            false,
            state.StartingActiveRevisionId,
            state.History.Version,
            null,
            null,
            BuildRepairPacket(state.Document, state.StartingActiveRevisionId, effectiveCode, stepIndex, stepId,
                outcomes),
            outcomes);
    }

    /// <summary>
    /// Records or updates the intent checkpoint: a Rejected revision appended as the newest entry
    /// and carrying a failure code that TryGetUnresolvedBarrier treats as a barrier. While it is
    /// newest and nothing is active, every other entry point is blocked.
    /// </summary>
    private async Task<bool> WriteIntentCheckpointAsync(ExecutionState state, string code, string? invocationId, CancellationToken ct, AgentProcedureVerification? effectInspection = null)
    {
        var existingId = state.IntentCheckpointId;
        var existing = existingId is null
            ? null
            : state.History.Revisions.SingleOrDefault(r => r.Id == existingId);

        // A repeat with the same code and no new inspection, or one equal to the stored one by ==,
        // is a no-op and costs no store write.
        if (existing is { FailureCode: var c } && c == code)
        {
            if (effectInspection is null || existing.EffectInspection == effectInspection)
            {
                return true;
            }
        }

        var id = existing?.Id ?? Guid.NewGuid();
        // The first checkpoint rejects the current active revision with the code and appends an
        // empty-step revision whose parent is that revision. It carries the run's fingerprints,
        // the invocation id as its label and any inspection. Later calls update that entry in
        // place, keeping the label and inspection unless new ones are given, and move the starting
        // revision off outcome_uncertain.
        var revisions = existing is null
            ? state.History.Revisions.Select(r => r.Id == state.History.ActiveRevisionId
                ? r with { State = AgentProcedureRevisionState.Rejected, FailureCode = code }
                : r)
              .Append(new AgentProcedureRevision(id, state.History.ActiveRevisionId, state.BindingFingerprint, state.ToolFingerprint,
                  Array.Empty<AgentProcedureStep>(), DateTimeOffset.UtcNow, AgentProcedureRevisionState.Rejected, null, code)
              {
                  InspectionLabel = invocationId,
                  EffectInspection = effectInspection
              })
              .ToArray()
            : state.History.Revisions.Select(r => r.Id == id
                ? r with { FailureCode = code, InspectionLabel = invocationId ?? r.InspectionLabel, EffectInspection = effectInspection ?? r.EffectInspection }
                : (r.Id == state.StartingActiveRevisionId && r.FailureCode == "outcome_uncertain" ? r with { FailureCode = code } : r)).ToArray();

        // The active revision is always cleared, which together with the newest Rejected entry is
        // what makes the barrier visible.
        var staged = state.History with { Version = state.History.Version + 1, ActiveRevisionId = null, Revisions = revisions };
        // A lost race leaves the state untouched, and the caller must report the conflict itself.
        if (!await _store.CompareExchangeAsync(state.Key, state.History.Version, staged, ct).ConfigureAwait(false))
        {
            return false;
        }
        // The state only advances after a successful write, so State.History always matches a
        // version the store accepted.
        state.History = staged;
        state.IntentCheckpointId = id;
        return true;
    }

    /// <summary>
    /// Rejects one revision and clears the active id in a single CAS write. On a lost race it
    /// returns the history it was given, so callers report the version they read rather than a
    /// version that was never stored.
    /// </summary>
    private async Task<(bool Ok, AgentProcedureHistory History)> RejectActiveRevisionAsync(
        AgentProcedureHistory history,
        Guid activeId,
        string failureCode,
        CancellationToken ct)
    {
        var replacement = history with
        {
            Version = history.Version + 1,
            ActiveRevisionId = null,
            Revisions = [.. history.Revisions.Select(r => r.Id == activeId
                ? r with { State = AgentProcedureRevisionState.Rejected, FailureCode = failureCode }
                : r)],
        };

        var swapped = await _store.CompareExchangeAsync(history.Key, history.Version, replacement, ct).ConfigureAwait(false);
        return swapped ? (true, replacement) : (false, history);
    }

    /// <summary>
    /// Checks what can be checked for a step that depends on earlier results before anything runs.
    /// Prior_result indices must point backwards, input pointers must resolve, and templates made
    /// only of input slots are expanded and scanned for secrets.
    /// </summary>
    private static bool TryPreValidatePriorResultStepInputs(
        CrystalDocument document,
        CrystalStep step,
        int stepIndex,
        JsonObject resolvedInputs,
        ICrystalHost host,
        out string? failureCode,
        out string? error,
        out bool isCallerError)
    {
        failureCode = null;
        error = null;
        isCallerError = false;

        if (step.Bindings is null)
        {
            return true;
        }

        foreach (var binding in step.Bindings)
        {
            if (binding.Kind == CrystalBindingKind.Direct)
            {
                if (binding.Source == CrystalValueSource.PriorResult)
                {
                    // Only earlier steps may be referenced. For step index 2, indices 0 and 1
                    // pass, while 2, 3 and -1 fail as binding_unavailable.
                    if (binding.StepIndex is not { } priorIndex || priorIndex < 0 || priorIndex >= stepIndex)
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' references invalid prior_result stepIndex.";
                        return false;
                    }
                    continue;
                }

                // Sources other than input and prior_result are not checked in this pass.
                if (binding.Source != CrystalValueSource.Input)
                {
                    continue;
                }

                // The input value must exist and be free of forbidden control characters, a
                // procedure fault here because the binding was authored into the document.
                if (!CrystalJsonPointer.TryGet(resolvedInputs, binding.SourcePointer, out var val))
                {
                    failureCode = "binding_unavailable";
                    error = $"Step '{step.Id}' binding sourcePointer '{binding.SourcePointer}' did not resolve.";
                    return false;
                }

                if (CrystalCodec.HasForbiddenControlCharsInNode(val))
                {
                    failureCode = "authority_changed";
                    error = $"Step '{step.Id}' input binding contains forbidden control characters.";
                    return false;
                }
                continue;
            }

            if (binding.Kind == CrystalBindingKind.Template)
            {
                if (binding.Slots is null)
                {
                    continue;
                }

                // A template is only expanded in this pass when none of its slots is prior_result,
                // because those values do not exist yet.
                var expandableForPrepass = true;
                var resolvedSlotsForPrepass = new Dictionary<string, string>(StringComparer.Ordinal);

                foreach (var (slotName, vref) in binding.Slots)
                {
                    if (vref.Source == CrystalValueSource.PriorResult)
                    {
                        expandableForPrepass = false;
                        // Any prior_result slot disables expansion for the whole template, but its
                        // index is still checked, with the same backward-only rule as direct
                        // bindings.
                        if (vref.StepIndex is not { } slotIndex || slotIndex < 0 || slotIndex >= stepIndex)
                        {
                            failureCode = "binding_unavailable";
                            error = $"Step '{step.Id}' template slot '{slotName}' references invalid prior_result stepIndex.";
                            return false;
                        }
                        continue;
                    }

                    if (vref.Source != CrystalValueSource.Input)
                    {
                        continue;
                    }

                    // Input slots go through the same parameter-driven formatting as during
                    // materialization, so slot errors surface in Pre-Flight with the same codes.
                    if (!TryResolveInputTemplateSlot(
                            document,
                            step,
                            slotName,
                            vref,
                            resolvedInputs,
                            host,
                            out var formatted,
                            out failureCode,
                            out error,
                            out isCallerError))
                    {
                        return false;
                    }

                    resolvedSlotsForPrepass[slotName] = formatted;
                }

                if (expandableForPrepass)
                {
                    if (!CrystalTemplateEngine.TryExpandSinglePass(
                            binding.Template!,
                            resolvedSlotsForPrepass,
                            out var expanded,
                            out var expandError))
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' template expansion failed: {expandError}";
                        return false;
                    }

                    // A secret in a template built only from inputs can only have come from the
                    // caller, so it is flagged as a caller error.
                    if (CrystalCodec.ContainsSecret(expanded))
                    {
                        failureCode = "secret_detected";
                        error = $"Step '{step.Id}' materialized template string contains a detected secret.";
                        isCallerError = true;
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Turns one input-sourced template slot into text. The parameter named by the pointer's first
    /// segment decides what is allowed: plain_text strings are refused, enums must be in the
    /// allowlist, and other values are formatted under a slot safety class and the parameter's
    /// maximum length.
    /// </summary>
    private static bool TryResolveInputTemplateSlot(
        CrystalDocument document,
        CrystalStep step,
        string slotName,
        CrystalValueRef vref,
        JsonObject resolvedInputs,
        ICrystalHost host,
        out string formatted,
        out string? failureCode,
        out string? error,
        out bool isCallerError)
    {
        formatted = string.Empty;
        failureCode = null;
        error = null;
        isCallerError = false;

        if (!CrystalJsonPointer.TryGet(resolvedInputs, vref.SourcePointer, out var val))
        {
            failureCode = "binding_unavailable";
            error = $"Step '{step.Id}' template slot '{slotName}' input pointer '{vref.SourcePointer}' did not resolve.";
            return false;
        }

        // The first pointer segment names the parameter. For example, /branch/name is looked up as
        // parameter branch.
        var segments = CrystalJsonPointer.ParseSegments(vref.SourcePointer);
        if (document.Parameters is not null
            && document.Parameters.TryGetValue(segments[0], out var paramSpec))
        {
            // Plain-text strings may not be spliced into templates at all, and this is treated as
            // a document fault rather than bad input.
            if (paramSpec.Type == CrystalParamType.String
                && paramSpec.EffectiveStringSafetyClass == CrystalStringSafetyClass.PlainText)
            {
                failureCode = "authority_changed";
                error = $"Step '{step.Id}' template slot '{slotName}' cannot bind plain_text parameter '{segments[0]}'.";
                return false;
            }

            // Enum values are inserted verbatim, but only when the value is a string exactly
            // matching one allowlisted entry under ordinal comparison.
            if (paramSpec.Type == CrystalParamType.Enum)
            {
                if (!CrystalCodec.TryGetString(val, out var enumStr)
                    || paramSpec.EnumValues is null
                    || !paramSpec.EnumValues.Contains(enumStr, StringComparer.Ordinal))
                {
                    failureCode = "invalid_input";
                    error = $"Step '{step.Id}' template slot '{slotName}' value is not in enum allowlist.";
                    isCallerError = true;
                    return false;
                }

                formatted = enumStr;
                return true;
            }

            // The slot's own safety class wins. Otherwise the class follows the parameter type,
            // and string parameters that are not plain_text, like any type not mapped explicitly,
            // fall back to strict token.
            var minSafetyClass = vref.SafetyClass ?? ParamTypeToSlotClass(paramSpec.Type);
            if (!CrystalTemplateEngine.TryFormatValidatedSlotValue(
                    val,
                    minSafetyClass,
                    paramSpec.EffectiveMaxLength,
                    host.WorkspaceRoot,
                    host.ResolveWorkspacePath,
                    out formatted,
                    out var fmtErr))
            {
                failureCode = "invalid_input";
                error = $"Step '{step.Id}' template slot '{slotName}': {fmtErr}";
                isCallerError = true;
                return false;
            }

            return true;
        }

        // The pointer resolved against the inputs but its first segment is not a declared
        // parameter, so the value has no safety rules to apply.
        failureCode = "binding_unavailable";
        error = $"Step '{step.Id}' template slot '{slotName}' references undeclared parameter '{segments[0]}'.";
        return false;
    }

    /// <summary>
    /// Builds a step's final arguments from a deep copy of its declared arguments, applying
    /// bindings in declaration order so a later binding can overwrite an earlier one's target.
    /// Called with an empty result list during Pre-Flight and, for prior_result steps, with earlier
    /// results during execution. The whole object is then scanned for control characters and
    /// secrets.
    /// </summary>
    private static bool TryMaterializeStep(
        CrystalDocument document,
        CrystalStep step,
        JsonObject resolvedInputs,
        IReadOnlyList<JsonNode?> priorResults,
        ICrystalHost host,
        out JsonObject materializedArgs,
        out string? failureCode,
        out string? error,
        out bool isCallerError)
    {
        materializedArgs = null!;
        failureCode = null;
        error = null;
        isCallerError = false;

        JsonNode argsWorking = step.Arguments.DeepClone();

        if (step.Bindings is { Count: > 0 })
        {
            foreach (var binding in step.Bindings)
            {
                if (binding.Kind == CrystalBindingKind.Direct)
                {
                    // Direct bindings read either the resolved inputs or one earlier step's
                    // result. An index outside the results collected so far is
                    // binding_unavailable.
                    JsonNode? sourceDoc;
                    if (binding.Source == CrystalValueSource.Input)
                    {
                        sourceDoc = resolvedInputs;
                    }
                    else if (binding.Source == CrystalValueSource.PriorResult
                             && binding.StepIndex is { } idx && idx >= 0 && idx < priorResults.Count)
                    {
                        sourceDoc = priorResults[idx];
                    }
                    else
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' direct binding source is unavailable.";
                        return false;
                    }

                    if (!CrystalJsonPointer.TryGet(sourceDoc, binding.SourcePointer, out var val))
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' binding sourcePointer '{binding.SourcePointer}' did not resolve.";
                        return false;
                    }

                    // Values from earlier tool results are scanned before use because they are
                    // tool output rather than checked input. Input values are covered by the
                    // whole-object scans below.
                    if (binding.Source == CrystalValueSource.PriorResult)
                    {
                        if (CrystalCodec.ContainsSecretInJsonNode(val, binding.SourcePointer, out var scanPath))
                        {
                            failureCode = "authority_changed";
                            error = $"Step '{step.Id}' prior_result value contains a detected secret.";
                            return false;
                        }
                        if (CrystalCodec.HasForbiddenControlCharsInNode(val))
                        {
                            failureCode = "authority_changed";
                            error = $"Step '{step.Id}' prior_result value contains forbidden control characters.";
                            return false;
                        }
                    }

                    // The value is cloned because a JsonNode can only belong to one parent, and
                    // attaching the original would take it out of the inputs or earlier result.
                    if (!CrystalJsonPointer.TrySet(ref argsWorking, binding.TargetPointer, val?.DeepClone()))
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' targetPointer '{binding.TargetPointer}' could not be applied.";
                        return false;
                    }
                }
                else if (binding.Kind == CrystalBindingKind.Template)
                {
                    var resolvedSlots = new Dictionary<string, string>(StringComparer.Ordinal);
                    var expandable = true;

                    foreach (var (slotName, vref) in binding.Slots!)
                    {
                        // Input slots share TryResolveInputTemplateSlot with Pre-Flight, so the
                        // same parameter rules apply at both stages.
                        if (vref.Source == CrystalValueSource.Input)
                        {
                            if (!TryResolveInputTemplateSlot(
                                    document,
                                    step,
                                    slotName,
                                    vref,
                                    resolvedInputs,
                                    host,
                                    out var formatted,
                                    out failureCode,
                                    out error,
                                    out isCallerError))
                            {
                                return false;
                            }

                            resolvedSlots[slotName] = formatted;
                        }
                        else
                        {
                            // A prior_result slot marks the template as not caller-derived, which
                            // changes how a secret found after expansion is classified.
                            if (vref.Source == CrystalValueSource.PriorResult
                                && vref.StepIndex is { } idx && idx >= 0 && idx < priorResults.Count)
                            {
                                expandable = false;
                                if (!CrystalJsonPointer.TryGet(priorResults[idx], vref.SourcePointer, out var val))
                                {
                                    failureCode = "binding_unavailable";
                                    error = $"Step '{step.Id}' template slot '{slotName}' prior_result pointer '{vref.SourcePointer}' did not resolve.";
                                    return false;
                                }

                                // With no slot safety class, the enum's default value is used. The
                                // length cap is 260 characters for paths and 200 otherwise,
                                // because earlier results have no parameter specification to
                                // supply one.
                                var safetyClass = vref.SafetyClass.GetValueOrDefault();
                                if (!CrystalTemplateEngine.TryFormatValidatedSlotValue(
                                        val,
                                        safetyClass,
                                        safetyClass == CrystalSlotSafetyClass.Path ? 260 : 200,
                                        host.WorkspaceRoot,
                                        host.ResolveWorkspacePath,
                                        out var formatted,
                                        out var fmtErr))
                                {
                                    failureCode = "authority_changed";
                                    error = $"Step '{step.Id}' prior_result slot '{slotName}' failed safety validation: {fmtErr}";
                                    return false;
                                }

                                resolvedSlots[slotName] = formatted;
                            }
                            else
                            {
                                failureCode = "binding_unavailable";
                                error = $"Step '{step.Id}' template slot '{slotName}' references unavailable prior_result.";
                                return false;
                            }
                        }
                    }

                    // Expansion is a single pass over the slot values, so placeholder-like text
                    // inside a slot value is not expanded again.
                    if (!CrystalTemplateEngine.TryExpandSinglePass(binding.Template!, resolvedSlots, out var expanded, out var expandError))
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' template expansion failed: {expandError}";
                        return false;
                    }

                    // The secret counts as a caller error only when every slot came from inputs.
                    // One prior_result slot makes it a procedure fault.
                    if (CrystalCodec.ContainsSecret(expanded))
                    {
                        failureCode = "secret_detected";
                        error = $"Step '{step.Id}' materialized template string contains a detected secret.";
                        isCallerError = expandable;
                        return false;
                    }

                    if (!CrystalJsonPointer.TrySet(ref argsWorking, binding.TargetPointer, JsonValue.Create(expanded)))
                    {
                        failureCode = "binding_unavailable";
                        error = $"Step '{step.Id}' targetPointer '{binding.TargetPointer}' could not be applied.";
                        return false;
                    }
                }
            }
        }

        // A binding that targets the root with a non-object value is caught here, because tool
        // arguments must be a JSON object.
        if (argsWorking is not JsonObject obj)
        {
            failureCode = "binding_unavailable";
            error = $"Step '{step.Id}' materialized arguments must be a JSON object.";
            return false;
        }

        if (CrystalCodec.HasForbiddenControlCharsInNode(obj))
        {
            failureCode = "authority_changed";
            error = $"Step '{step.Id}' materialized arguments contain forbidden control characters.";
            return false;
        }

        // As with templates, a secret is blamed on the caller only when the step has no
        // prior_result binding that could have introduced it.
        if (CrystalCodec.ContainsSecretInJsonNode(obj, "arguments", out var secretPath))
        {
            failureCode = "secret_detected";
            error = $"Step '{step.Id}' materialized arguments contain a detected secret at '{secretPath}'.";
            isCallerError = !StepHasPriorResultBinding(step);
            return false;
        }

        materializedArgs = obj;
        return true;
    }

    /// <summary>
    /// Post-Flight check of one step's result. The exit code is checked first, then substrings in
    /// the scrubbed output tail, then pointer equality and existence in the normalized result. The
    /// first failing expectation sets the error.
    /// </summary>
    private static bool EvaluateExpectations(
        CrystalStep step,
        CrystalToolExecutionResult result,
        JsonNode normalized,
        string scrubbedTail,
        out string? error)
    {
        error = null;
        var expectations = step.Expectations;

        // Exec steps default to expecting exit code 0 even with no expectations block. An exec
        // step exiting 1 fails, while a read-only step with a null exit code and no expectations
        // passes.
        var expectedExitCode = expectations?.ExitCode
            ?? (step.SideEffect == CrystalSideEffect.Exec ? (int?)0 : null);
        if (expectedExitCode is int expectedExit && result.ExitCode != expectedExit)
        {
            error = $"Step '{step.Id}' expected exitCode {expectedExit} but got {result.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "null"}.";
            return false;
        }

        if (expectations is null)
        {
            return true;
        }

        // Substring checks ignore case and run on the scrubbed tail, so text removed by scrubbing
        // cannot be matched.
        if (expectations.OutputContains is not null
            && !scrubbedTail.Contains(expectations.OutputContains, StringComparison.OrdinalIgnoreCase))
        {
            error = $"Step '{step.Id}' output tail did not contain required substring '{expectations.OutputContains}'.";
            return false;
        }

        if (expectations.OutputNotContains is not null
            && scrubbedTail.Contains(expectations.OutputNotContains, StringComparison.OrdinalIgnoreCase))
        {
            error = $"Step '{step.Id}' output tail contained forbidden substring '{expectations.OutputNotContains}'.";
            return false;
        }

        // Values are compared by canonical JSON, so key order and number formatting do not matter.
        // An ArgumentException from the canonicalizer becomes a failed expectation rather than an
        // exception.
        if (expectations.JsonPointerEquals is not null)
        {
            foreach (var pair in expectations.JsonPointerEquals)
            {
                if (!CrystalJsonPointer.TryGet(normalized, pair.Key, out var found))
                {
                    error = $"Step '{step.Id}' expected jsonPointer '{pair.Key}' to exist in normalized result.";
                    return false;
                }

                try
                {
                    if (!CrystalJcsCanonicalizer.CanonicalEquals(found, pair.Value))
                    {
                        error = $"Step '{step.Id}' jsonPointer '{pair.Key}' did not equal expected value.";
                        return false;
                    }
                }
                catch (ArgumentException ex)
                {
                    error = $"Step '{step.Id}' jsonPointer '{pair.Key}' failed canonical comparison: {ex.Message}";
                    return false;
                }
            }
        }

        // A pointer that resolves to JSON null counts as missing.
        if (expectations.JsonPointerExists is not null)
        {
            foreach (var pointer in expectations.JsonPointerExists)
            {
                if (!CrystalJsonPointer.TryGet(normalized, pointer, out var found) || found is null)
                {
                    error = $"Step '{step.Id}' expected non-null value at jsonPointer '{pointer}'.";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Checks one precondition against the host or workspace and returns a baseline object that
    /// records what was observed. These baselines are later fingerprinted into the verification
    /// receipt.
    /// </summary>
    private static async Task<(bool Ok, JsonObject? Baseline, string? Error)> EvaluatePreconditionAsync(
        CrystalPrecondition pre,
        ICrystalHost host,
        CancellationToken ct)
    {
        switch (pre.Kind)
        {
            case CrystalPreconditionKind.FileExists:
                // The path is validated inside the workspace with a 260-character limit. When
                // validation itself gives no error, a missing file gets a generic message.
                if (!CrystalCodec.TryValidateWorkspacePath(pre.Path, 260, host.WorkspaceRoot, host.ResolveWorkspacePath, out var fullPath, out var pathError)
                    || fullPath is null || !File.Exists(fullPath))
                {
                    return (false, null, pathError ?? $"Required file '{pre.Path}' does not exist inside workspace.");
                }

                var fileInfo = new FileInfo(fullPath);
                if (pre.MinBytes is { } minBytes && fileInfo.Length < minBytes)
                {
                    return (false, null, $"File '{pre.Path}' has {fileInfo.Length} bytes, below required minBytes {minBytes}.");
                }

                // The whole file is streamed through SHA-256 and written as lowercase hex. The
                // ordinal comparison below means an expected hash given in uppercase never
                // matches.
                string hex;
                await using (var stream = File.OpenRead(fullPath))
                {
                    var digestBytes = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
                    hex = Convert.ToHexStringLower(digestBytes);
                }

                if (pre.Sha256 is not null
                    && !string.Equals(hex, pre.Sha256, StringComparison.Ordinal))
                {
                    return (false, null, $"File '{pre.Path}' sha256 '{hex}' does not match expected '{pre.Sha256}'.");
                }

                // The baseline records the hash and size, so a changed file gives a different
                // preconditions fingerprint even when no expected hash was declared.
                var baseline = new JsonObject
                {
                    ["kind"] = "file_exists",
                    ["path"] = pre.Path,
                    ["sha256"] = hex,
                    ["bytes"] = fileInfo.Length,
                };
                return (true, baseline, null);

            case CrystalPreconditionKind.DirExists:
                if (!CrystalCodec.TryValidateWorkspacePath(pre.Path, 260, host.WorkspaceRoot, host.ResolveWorkspacePath, out var fullPathD, out var pathErrorD)
                    || fullPathD is null || !Directory.Exists(fullPathD))
                {
                    return (false, null, pathErrorD ?? $"Required directory '{pre.Path}' does not exist inside workspace.");
                }

                return (true, new JsonObject
                {
                    ["kind"] = "dir_exists",
                    ["path"] = pre.Path,
                }, null);

            case CrystalPreconditionKind.EnvPresent:
                // Presence is decided entirely by the host. Only the name and true are recorded,
                // never the value.
                if (!host.IsEnvironmentVariablePresent(pre.Name))
                {
                    return (false, null, $"Required environment variable '{pre.Name}' is not present or empty.");
                }

                return (true, new JsonObject
                {
                    ["kind"] = "env_present",
                    ["name"] = pre.Name,
                    ["present"] = true,
                }, null);

            case CrystalPreconditionKind.ToolAvailable:
                if (host.GetTool(pre.ToolId) is null)
                {
                    return (false, null, $"Required tool '{pre.ToolId}' is not available in host catalog.");
                }

                return (true, new JsonObject
                {
                    ["kind"] = "tool_available",
                    ["toolId"] = pre.ToolId,
                }, null);

            case CrystalPreconditionKind.GitBranch:
                // A null or empty branch fails even against the pattern *, because it is rejected
                // before the glob runs.
                var branch = await host.GetGitBranchAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(branch) || !MatchesSimpleGlob(pre.Pattern, branch))
                {
                    return (false, null, $"Current git branch '{branch ?? "(none)"}' does not match pattern '{pre.Pattern}'.");
                }

                return (true, new JsonObject
                {
                    ["kind"] = "git_branch",
                    ["branch"] = branch,
                }, null);

            // Any precondition kind without a case here fails Pre-Flight.
            default:
                return (false, null, $"Unsupported precondition kind '{pre.Kind}'.");
        }
    }

    /// <summary>
    /// The binding fingerprint always covers verifier, scope, slug and mode. The tool fingerprint
    /// covers the catalog descriptors of each distinct tool in first-use order, so steps using
    /// tools [a, b, a] fingerprint descriptors [a, b]. The method fails only when a tool is
    /// missing, leaving the tool fingerprint empty.
    /// </summary>
    private static bool TryComputeFingerprints(
        CrystalDocument document,
        string scopeId,
        ICrystalHost host,
        out string bindingFingerprint,
        out string toolFingerprint,
        out string? error)
    {
        bindingFingerprint = CrystalJcsCanonicalizer.ComputeBindingFingerprint(
            host.VerifierId,
            scopeId,
            document.Slug,
            document.Mode);

        toolFingerprint = string.Empty;
        error = null;

        var neededTools = new List<CrystalToolDescriptor>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var step in document.Steps)
        {
            // Tool ids are compared ordinally, so ids that differ only in case count as different
            // tools.
            if (!seen.Add(step.ToolId)) continue;
            var tool = host.GetTool(step.ToolId);
            if (tool is null)
            {
                error = $"Referenced tool '{step.ToolId}' is not registered in the host catalog.";
                return false;
            }
            neededTools.Add(tool);
        }

        toolFingerprint = CrystalJcsCanonicalizer.ComputeToolFingerprint(neededTools);
        return true;
    }

    /// <summary>
    /// The receipt hashes a canonical array holding each outcome's step id, dispatch flag, pass
    /// flag and exit code. Output text does not affect the digest, while a changed exit code does.
    /// Precondition baselines and the effective safety settings, including the host policy version,
    /// get their own fingerprints.
    /// </summary>
    private static AgentProcedureVerification BuildVerificationReceipt(
        ExecutionState state,
        IReadOnlyList<CrystalStepOutcome> outcomes,
        ICrystalHost host)
    {
        var outcomesArray = new JsonArray(outcomes
            .Select(o => (JsonNode)new JsonObject
            {
                ["stepId"] = o.StepId,
                ["wasDispatched"] = o.WasDispatched,
                ["passed"] = o.Passed,
                ["exitCode"] = o.ExitCode,
            })
            .ToArray());

        return new AgentProcedureVerification(
            host.VerifierId,
            CrystalJcsCanonicalizer.Sha256HexLower(outcomesArray),
            DateTimeOffset.UtcNow)
        {
            PreconditionsFingerprint = CrystalJcsCanonicalizer.ComputePreconditionsFingerprint(state.EvaluatedBaselines),
            SafetyFingerprint = CrystalJcsCanonicalizer.ComputeSafetyFingerprint(
                state.EffectiveAllowedSideEffects,
                state.Document.Safety?.RequireConfirmation ?? false,
                host.PolicyVersion),
        };
    }

    /// <summary>
    /// Every declared parameter with a non-null resolved value is rendered: strings as they are,
    /// integers in invariant culture, booleans as true or false, and anything else as canonical
    /// JSON. A failed expansion falls back to the generic completion line, and the result is
    /// scrubbed and capped at 16 KiB.
    /// </summary>
    private static string RenderSummary(CrystalDocument document, JsonObject resolvedInputs)
    {
        if (document.Output is null)
        {
            return $"Completed {document.Slug} ({document.Steps.Count} step(s)).";
        }

        var scalarContext = new Dictionary<string, string>(StringComparer.Ordinal);
        if (document.Parameters is not null)
        {
            foreach (var (key, spec) in document.Parameters)
            {
                if (resolvedInputs.TryGetPropertyValue(key, out var val) && val is not null)
                {
                    if (CrystalCodec.TryGetString(val, out var s))
                    {
                        scalarContext[key] = s;
                    }
                    else if (CrystalCodec.TryGetInt64(val, out var l))
                    {
                        scalarContext[key] = l.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (CrystalCodec.TryGetBoolean(val, out var b))
                    {
                        scalarContext[key] = b ? "true" : "false";
                    }
                    else
                    {
                        scalarContext[key] = CrystalJcsCanonicalizer.Serialize(val);
                    }
                }
            }
        }

        if (!CrystalTemplateEngine.TryExpandSinglePass(document.Output.SummaryTemplate, scalarContext, out var expanded, out _))
        {
            return $"Completed {document.Slug} ({document.Steps.Count} step(s)).";
        }

        var scrubbed = CrystalResultNormalizer.ScrubOutputTail(expanded, 16 * 1024);
        return scrubbed;
    }

    /// <summary>
    /// The whole document is sent as the minimal document, together with the failing revision and
    /// step, so a repair can start from the exact definition that failed.
    /// </summary>
    private static CrystalRepairPacket BuildRepairPacket(
        CrystalDocument document,
        Guid? failedRevisionId,
        string failureCode,
        int? failedStepIndex,
        string? failedStepId,
        IReadOnlyList<CrystalStepOutcome> outcomes) =>
        new(
            CrystalSlug: document.Slug,
            Name: document.Name,
            Description: document.Description,
            FailedRevisionId: failedRevisionId,
            FailureCode: failureCode,
            FailedStepIndex: failedStepIndex,
            FailedStepId: failedStepId,
            StepOutcomes: outcomes,
            MinimalDocument: document);

    /// <summary>
    /// A barrier exists only when nothing is active and the newest revision is Rejected with
    /// outcome_uncertain or effect_checkpoint_required. A Rejected revision with another code, or a
    /// barrier-coded revision that is not newest, does not count.
    /// </summary>
    private static bool TryGetUnresolvedBarrier(
        AgentProcedureHistory? history,
        out string? barrierCode)
    {
        AgentProcedureRevision? barrier = null;
        var result = history is not null
            && history.ActiveRevisionId is null
            && (barrier = history.Revisions.LastOrDefault()) is
            {
                State: AgentProcedureRevisionState.Rejected,
                FailureCode: "outcome_uncertain" or "effect_checkpoint_required"
            };

        if (result)
        {
            barrierCode = barrier!.FailureCode;
            return true;
        }

        barrierCode = null;
        return false;
    }

    /// <summary>
    /// Looks first at the parent of the newest revision, which for a checkpoint is the revision
    /// active when it was written. Failing that, it scans backwards for the latest verified,
    /// non-candidate revision not marked unverified whose definition still parses.
    /// </summary>
    private static (CrystalDocument? LastDoc, Guid? LastRevId) TryLoadLatestVerifiedDocument(AgentProcedureHistory? history)
    {
        if (history is null)
        {
            return (null, null);
        }

        var unverifiedParentId = history.Revisions.LastOrDefault()?.ParentRevisionId;
        if (unverifiedParentId is { } parentId)
        {
            var parentRev = history.Revisions.SingleOrDefault(r => r.Id == parentId);
            if (parentRev is { State: not AgentProcedureRevisionState.Candidate, Verification: not null }
                && parentRev.CrystalDefinitionJson is not null
                && !string.Equals(parentRev.FailureCode, "unverified", StringComparison.Ordinal)
                && CrystalCodec.TryParse(parentRev.CrystalDefinitionJson, out var parentDoc, out _))
            {
                return (parentDoc, parentRev.Id);
            }
        }

        for (var i = history.Revisions.Count - 1; i >= 0; i--)
        {
            var rev = history.Revisions[i];
            if (rev.State != AgentProcedureRevisionState.Candidate
                && rev.Verification is not null
                && !string.Equals(rev.FailureCode, "unverified", StringComparison.Ordinal)
                && rev.CrystalDefinitionJson is not null
                && CrystalCodec.TryParse(rev.CrystalDefinitionJson, out var doc, out _))
            {
                return (doc, rev.Id);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// True if any direct binding or any template slot reads an earlier result. Pre-Flight uses
    /// this to postpone materialization, and classification uses it when a secret is found.
    /// </summary>
    private static bool StepHasPriorResultBinding(CrystalStep step)
    {
        if (step.Bindings is null) return false;
        foreach (var binding in step.Bindings)
        {
            if (binding.Kind == CrystalBindingKind.Direct
                && binding.Source == CrystalValueSource.PriorResult)
                return true;
            if (binding.Kind == CrystalBindingKind.Template && binding.Slots is { } slots
                && slots.Values.Any(s => s.Source == CrystalValueSource.PriorResult))
                return true;
        }
        return false;
    }

    /// <summary>Maps <see cref="CrystalParamType"/> to the minimum safety class for template slot validation.</summary>
    private static CrystalSlotSafetyClass ParamTypeToSlotClass(CrystalParamType type) => type switch
    {
        CrystalParamType.Path => CrystalSlotSafetyClass.Path,
        CrystalParamType.Integer => CrystalSlotSafetyClass.Integer,
        CrystalParamType.Boolean => CrystalSlotSafetyClass.Boolean,
        _ => CrystalSlotSafetyClass.StrictToken,
    };

    /// <summary>
    /// Prefers the tool's raw text, then a string text property of the normalized object, and
    /// finally the normalized result as compact JSON.
    /// </summary>
    private static string ExtractOutputTextForTail(CrystalToolExecutionResult result, JsonNode normalized)
    {
        if (!string.IsNullOrEmpty(result.RawText))
        {
            return result.RawText!;
        }

        if (normalized is JsonObject obj && obj.TryGetPropertyValue("text", out var textNode)
            && CrystalCodec.TryGetString(textNode, out var text))
        {
            return text;
        }

        return normalized.ToJsonString(null);
    }

    /// <summary>
    /// Projects each step into the generic step form with a cloned arguments object and only its
    /// direct bindings. Template bindings are not represented there, and the full definition lives
    /// in CrystalDefinitionJson.
    /// </summary>
    private static IReadOnlyList<AgentProcedureStep> ProjectSteps(CrystalDocument doc)
    {
        var steps = new List<AgentProcedureStep>(doc.Steps.Count);
        foreach (var step in doc.Steps)
        {
            var bindings = new List<AgentProcedureBinding>();
            if (step.Bindings is not null)
            {
                foreach (var binding in step.Bindings)
                {
                    if (binding.Kind == CrystalBindingKind.Direct)
                    {
                        bindings.Add(new AgentProcedureBinding(
                            binding.TargetPointer,
                            binding.Source == CrystalValueSource.PriorResult ? AgentProcedureValueSource.PriorResult : AgentProcedureValueSource.Input,
                            binding.SourcePointer,
                            binding.StepIndex));
                    }
                }
            }

            steps.Add(new AgentProcedureStep(step.ToolId!, step.Arguments.DeepClone().AsObject(), bindings));
        }

        return steps;
    }

    /// <summary>
    /// Simple glob matcher supporting <c>*</c> and <c>?</c> for git-branch preconditions (no <c>[...]</c>).
    /// Pattern <c>*</c> matches any branch including empty.
    /// </summary>
    internal static bool MatchesSimpleGlob(string pattern, string text)
    {
        // Matches character by character, with backtracking only to the most recent star. For
        // pattern a*c against abc, the a matches, the star records position 1, b fails against c
        // so the star absorbs b, and c then matches, giving true. Matching is case-sensitive.
        var p = 0;
        var t = 0;
        var starIdx = -1;
        var matchIdx = 0;

        // Each pass either advances both positions, records a star, or retries one character
        // further past the last star. Without a star to fall back on, a mismatch ends the match.
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t]))
            {
                p++;
                t++;
                continue;
            }

            if (p < pattern.Length && pattern[p] == '*')
            {
                starIdx = p;
                matchIdx = t;
                p++;
                continue;
            }

            if (starIdx != -1)
            {
                p = starIdx + 1;
                matchIdx++;
                t = matchIdx;
                continue;
            }

            return false;
        }

        // Trailing stars can match nothing, so they are skipped. Any other pattern left over means
        // the text ran out early.
        while (p < pattern.Length && pattern[p] == '*')
        {
            p++;
        }

        return p == pattern.Length;
    }

    /// <summary>
    /// Success carries everything dispatch needs, and failure carries the code, whether the caller
    /// is at fault and the failing step, if any. Precondition and confirmation failures set no
    /// step.
    /// </summary>
    private sealed record PreFlightResult(
        bool Passed,
        string? FailureCode = null,
        string? FailureMessage = null,
        bool IsCallerError = false,
        int? FailedStepIndex = null,
        string? FailedStepId = null,
        JsonObject? ResolvedInputs = null,
        Dictionary<int, (JsonObject MaterializedArgs, CrystalSideEffect Effective)>? PreMaterializedArgs = null,
        IReadOnlyList<CrystalSideEffect>? EffectiveAllowedSideEffects = null,
        List<JsonObject>? EvaluatedBaselines = null);

    /// <summary>Mutable execution-time snapshot assembled by replay or learning before dispatch.</summary>
    private sealed class ExecutionState(
        AgentProcedureKey Key,
        bool IsReplay,
        CrystalDocument Document,
        string BindingFingerprint,
        string ToolFingerprint,
        Guid? ActiveRevisionId,
        Guid? ParentRevisionId,
        AgentProcedureHistory History,
        JsonObject ResolvedInputs,
        Dictionary<int, (JsonObject MaterializedArgs, CrystalSideEffect Effective)> PreMaterializedArgs,
        IReadOnlyList<CrystalSideEffect> EffectiveAllowedSideEffects,
        List<JsonObject> EvaluatedBaselines)
    {
        /// <summary>
        /// Fixed for the run. LearnAndVerifyAsync and ReplayAsync use it to bind store writes to
        /// this key.
        /// </summary>
        public AgentProcedureKey Key { get; } = Key;
        public bool IsReplay { get; } = IsReplay;
        public CrystalDocument Document { get; } = Document;
        public string? LearnedTrigger { get; init; }
        public string BindingFingerprint { get; } = BindingFingerprint;
        public string ToolFingerprint { get; } = ToolFingerprint;
        /// <summary>
        /// Captures which revision was active when the run began. It stays fixed while History
        /// changes, so failure handling can restore or reject that revision.
        /// </summary>
        public Guid? StartingActiveRevisionId { get; } = ActiveRevisionId;
        public Guid? ParentRevisionId { get; } = ParentRevisionId;
        /// <summary>
        /// Replaced after every successful CAS write, so the next write's expected version is
        /// always the latest this run stored.
        /// </summary>
        public AgentProcedureHistory History { get; set; } = History;
        public JsonObject ResolvedInputs { get; } = ResolvedInputs;
        public Dictionary<int, (JsonObject MaterializedArgs, CrystalSideEffect Effective)> PreMaterializedArgs { get; } = PreMaterializedArgs;
        public IReadOnlyList<CrystalSideEffect> EffectiveAllowedSideEffects { get; } = EffectiveAllowedSideEffects;
        public List<JsonObject> EvaluatedBaselines { get; } = EvaluatedBaselines;
        /// <summary>
        /// Set by WriteIntentCheckpointAsync and cleared once HandleStepFailureAsync settles the
        /// checkpoint. It decides whether a checkpoint is updated in place or appended.
        /// </summary>
        public Guid? IntentCheckpointId { get; set; }
        /// <summary>
        /// When true, HandleStepFailureAsync records an effect_checkpoint_required barrier instead
        /// of settling or rejecting.
        /// </summary>
        public bool HasCommittedMutation { get; set; }
    }
}
