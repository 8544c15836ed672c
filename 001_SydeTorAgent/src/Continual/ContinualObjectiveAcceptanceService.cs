/*
 * Decides whether a standing objective's final output counts as delivered by sending one
 * independent audit prompt through an LLM router and checking the strict JSON reply. EvaluateAsync
 * first screens locally for blank output, unexecuted tool fragments, oversize output, receipts
 * that cannot be encoded and corrections without proof. It then builds the prompt and pinned
 * router options. With a ledger configured, it reserves an audit slot, enters a fence, records the
 * reply's shape and seals the reservation in a finally block. If no slot can be reserved,
 * InspectClosureAsync reads the ledger's recorded closure instead of calling the model again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Continual;

public sealed partial class ContinualObjectiveAcceptanceService : IContinualObjectiveAcceptanceService
{
    /// <summary>
    /// Required; constructor throws on null, and every physical audit call goes through it.
    /// </summary>
    private readonly ILlmRouter _router;
    /// <summary>
    /// Optional; when present it names the function type and may rewrite the router options before
    /// the exact-pin check.
    /// </summary>
    private readonly IContinualAcceptanceRouteAuthority? _routeAuthority;
    /// <summary>
    /// Optional; its presence switches on both Requires* flags, audit-slot reservation, shape
    /// recording, sealing and closure inspection.
    /// </summary>
    private readonly IContinualDeliveryAuditLedger? _auditLedger;
    /// <summary>
    /// Nullable, so every log call uses the null-conditional form.
    /// </summary>
    private readonly ILogger<ContinualObjectiveAcceptanceService>? _logger;
    /// <summary>
    /// Used only to stamp the observation cutoff that bounds which receipts may be cited as
    /// observations.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// Appended to every audit prompt. Its rules mirror what DescribeAuditShape enforces: all five
    /// fields present, JSON null disposition for non-delivered verdicts, and disjoint reference
    /// lists.
    /// </summary>
    private const string LedgerProtocolInstructions =
        "This versioned full-audit protocol requires ONE complete JSON object with exactly these five\n" +
        "fields: \"verdict\", \"reason\", \"evidenceReferences\", \"observedReceiptReferences\", \"hostDisposition\".\n" +
        "Verdict must be delivered, retry, or needs_user_help. Reason must be a nonblank sentence.\n" +
        "Both reference fields must be arrays containing exact toolCallId values from the supplied receipt list.\n" +
        "evidenceReferences are successful, completed, dispatched receipts that directly support the reported result.\n" +
        "observedReceiptReferences are additional, disjoint completed and dispatched receipt IDs for outcomes described\n" +
        "in the report, including errors. Never repeat a supporting ID as an observation; when the only receipt supports\n" +
        "the result and there is no separate observation, observedReceiptReferences must be [].\n" +
        "A delivered action requires hostDisposition \"completed\" or \"waiting_for_input\".\n" +
        "Retry and needs_user_help require hostDisposition JSON null. Do not omit any property.\n" +
        "Do not turn a source's tentative, invited, proposed or attempted status into a confirmed or\n" +
        "completed outcome. A number at one status does not prove the same number at another.\n" +
        "If a saved report makes an unsupported factual claim, choose retry for verification or\n" +
        "correction of that saved output, never repeat an already completed side effect.";

    /// <summary>
    /// True only with a ledger, because InspectClosureAsync needs the objective's verification
    /// candidate to compare its identity hash against the ledger's closure record.
    /// </summary>
    public bool RequiresRetainedVerificationCandidate => _auditLedger is not null;

    /// <summary>
    /// Closure inspection compares the ledger with the saved candidate, so with a ledger the
    /// candidate must be checkpointed before the audit runs.
    /// </summary>
    public bool RequiresExecutionCheckpoint => _auditLedger is not null;

    /// <summary>
    /// Judges one final output with a single independent audit call. Blank output, an unexecuted
    /// tool fragment, evidence that cannot be sent whole, or an audit that cannot run never count
    /// as delivery when effects may exist.
    /// </summary>
    public async Task<ContinualAcceptanceVerdict> EvaluateAsync(
        ContinualAcceptanceRequest request, CancellationToken ct = default)
    {
        // Null FinalOutput is treated as empty, so it takes the blank-output path below.
        ArgumentNullException.ThrowIfNull(request);
        var output = request.FinalOutput ?? string.Empty;
        // Effects are possible if the request says so or any receipt's side effect may touch task
        // resources; this picks between Retry and a no-repeat hold for missing output.
        var possibleEffects = request.HasPossibleSideEffects ||
            request.Receipts.Any(r => ContinualSideEffects.MayAffectTaskResources(r.SideEffect));
        // Blank or fragment output never reaches the auditor; with possible effects it becomes
        // VerificationUnavailable so the work is not rerun.
        if (string.IsNullOrWhiteSpace(output))
            return MissingOutput(possibleEffects, "The continuation returned no final output.");
        if (ContinualDeliveryEvidence.ContainsUnexecutedToolFragment(output))
            return MissingOutput(possibleEffects, "The final output describes a tool call that was never executed.");
        // Anything not recognised as an information request is treated as an action ask, which
        // tightens the disposition rules and the fallback.
        var actionAsk = !ContinualObjectiveRequestForm.IsInformationRequest(request.ObjectiveText ?? string.Empty);
        var looksPromissory = FuturePromiseRegex().IsMatch(output);
        var hasErrors = request.Receipts.Any(r => r.IsError);
        // Oversize output goes through the fallback rather than straight to unavailable, so an
        // effect-free information request with no receipts can still be Delivered.
        if (output.Length > ContinualDeliveryAuditProtocol.MaximumAuditedOutputCharacters)
            return FallbackWhenAuditUnavailable(request, actionAsk, looksPromissory, hasErrors,
                "The final output is longer than one delivery audit accepts.");
        // Encoding failure returns unavailable whatever the effects, because the auditor would
        // otherwise judge partial evidence.
        if (!ContinualAuditEvidenceEncoding.TryFormat(
                request.Receipts, request.UseHostReceiptResolutions, request.Receipts, out var evidence))
            return AuditUnavailable(ContinualDeliveryAuditEvidence.UnavailableReason);
        // When the candidate needs correction provenance, a missing ledger or failed validation
        // always blocks the audit.
        if (ContinualVerificationCandidatePolicy.RequiresCorrectionProvenance(request.Objective?.VerificationCandidate) &&
            (_auditLedger is null ||
             !await _auditLedger.ValidateCorrectionProvenanceAsync(request, ct).ConfigureAwait(false)))
            return AuditUnavailable("The saved correction has no verified provenance; preserve it without repeating work.");

        var prompt = BuildAuditPrompt(request, output, evidence, actionAsk);
        // Without a route authority the audit runs under the "agent-chat" function type.
        var functionType = _routeAuthority?.IndependentAuditFunctionType ?? "agent-chat";
        var options = AuditOptions(request, ct);
        if (_routeAuthority is not null)
            options = await _routeAuthority.AuthorizeAsync(request, functionType, prompt, options, ct).ConfigureAwait(false);
        // Runs after authorization so it checks the options the authority returned, not the
        // defaults.
        ContinualAcceptanceRoutePolicy.RequireExactPin(request, options);

        ContinualDeliveryAuditReservation? reservation = null;
        IDisposable? fence = null;
        if (_auditLedger is not null)
        {
            try
            {
                // isRepair false: this is the first audit for the request, not a repair attempt.
                reservation = await _auditLedger.ReserveAsync(request, isRepair: false, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this caller's token is rethrown; any other cancellation
                // falls to the catch below.
                throw;
            }
            catch
            {
                // The only audit slot was already taken: what it recorded decides, never a new call.
                return await InspectClosureAsync(request, ct).ConfigureAwait(false) ?? ContinualAcceptanceVerdict.Delivered;
            }
            // The fence is entered only after a reservation succeeds and is disposed in the
            // finally before sealing.
            fence = _auditLedger.Enter(reservation);
        }
        try
        {
            // Returning here still runs the finally, so the reservation is sealed even when no
            // physical request is sent.
            if (_auditLedger is not null &&
                !await _auditLedger.TryPreparePhysicalAuditRequestAsync(request, options, ct).ConfigureAwait(false))
                return AuditUnavailable("The delivery audit request could not be prepared; the saved result remains unverified.");
            string reply;
            try
            {
                // No token is passed directly; cancellation reaches the router through
                // RequestCancellationToken and RequestControl in the options.
                reply = await _router.GenerateResponseAsync(functionType, prompt, options).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only the first 400 characters of the exception message go into the verdict
                // reason.
                _logger?.LogWarning(ex, "Delivery audit for objective {ObjectiveId} could not run.", request.ObjectiveId);
                return FallbackWhenAuditUnavailable(request, actionAsk, looksPromissory, hasErrors,
                    "The delivery audit could not run: " + Truncate(ex.Message, 400));
            }
            // The strict parser reports separately whether hostDisposition was present, so an
            // omitted property can be told apart from JSON null.
            if (!ContinualDeliveryAuditProtocol.TryParseStrictPhysicalResponse(reply, out var audit, out var hostDispositionPresent) ||
                audit is null)
            {
                // Logs at most 400 characters of the raw reply; a blank reply is logged as
                // "(empty)".
                _logger?.LogWarning("Delivery audit reply for objective {ObjectiveId} was malformed: {Reply}",
                    request.ObjectiveId, Truncate(reply, 400));
                return FallbackWhenAuditUnavailable(request, actionAsk, looksPromissory, hasErrors,
                    "The delivery audit reply was not the required JSON object.");
            }
            // The cutoff is taken after the reply arrives, so receipts completed after that moment
            // cannot be cited as observations.
            var shape = DescribeAuditShape(audit, hostDispositionPresent, request, actionAsk, _time.GetUtcNow());
            // The shape is recorded before the completeness check, so replies that parse but break
            // the contract are also kept in the ledger.
            if (_auditLedger is not null && reservation is not null)
                await _auditLedger.RecordShapeAsync(request, reservation, shape, ct).ConfigureAwait(false);
            // Both branches are VerificationUnavailable and differ only in the reason text chosen
            // by RepairEligible.
            if (!shape.Complete)
                return shape.RepairEligible
                    ? AuditUnavailable(ContinualDeliveryDisposition.UnavailableReason)
                    : AuditUnavailable("The delivery audit reply broke its contract; the saved result remains unverified.");
            // Safe to dereference because Complete requires a nonblank reason.
            var reason = audit.Reason!.Trim();
            // Complete guarantees a recognised verdict, so the default arm handles retry. A
            // delivered action waiting for input becomes NeedsUserHelp, and any other resolved
            // disposition becomes unavailable.
            return ContinualDeliveryEvidence.NormalizeVerdict(audit.Verdict) switch
            {
                "delivered" => ContinualDeliveryDisposition.Resolve(audit, actionAsk) switch
                {
                    ContinualDeliveryHostDisposition.Completed => ContinualAcceptanceVerdict.Delivered with { Reason = reason },
                    ContinualDeliveryHostDisposition.WaitingForInput =>
                        new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.NeedsUserHelp, reason),
                    _ => AuditUnavailable(ContinualDeliveryDisposition.UnavailableReason),
                },
                "needs_user_help" => new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.NeedsUserHelp, reason),
                _ => Retry(reason),
            };
        }
        finally
        {
            // The fence is released before sealing so the seal runs outside it.
            fence?.Dispose();
            // Sealing uses CancellationToken.None and swallows errors, so a cancelled caller still
            // closes the slot and a seal failure never replaces the verdict or an escaping
            // exception.
            if (_auditLedger is not null && reservation is not null)
                await SealSafelyAsync(_auditLedger, request, reservation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the prompt in this order: auditor role, protocol rules, reference roles, disposition
    /// rules (action asks only), objective, optional host summary, final output, encoded receipts.
    /// </summary>
    private static string BuildAuditPrompt(
        ContinualAcceptanceRequest request, string output, string evidence, bool actionAsk)
    {
        var prompt = new System.Text.StringBuilder();
        prompt.AppendLine("You are the independent delivery auditor for a standing objective. Judge only whether the saved final output delivers the ORIGINAL objective, using the tool receipts as evidence.");
        prompt.AppendLine(LedgerProtocolInstructions);
        prompt.AppendLine(ContinualDeliveryEvidence.ReferenceRoleInstructions);
        // Non-action deliveries are not checked for a disposition in DescribeAuditShape, so these
        // instructions are added only for action asks.
        if (actionAsk) prompt.AppendLine(ContinualDeliveryDisposition.PromptInstructions);
        prompt.AppendLine();
        prompt.AppendLine("OBJECTIVE:");
        prompt.AppendLine(request.ObjectiveText);
        // The section is omitted entirely when the summary is blank, rather than sent as an empty
        // heading.
        if (!string.IsNullOrWhiteSpace(request.HostPriorOutcomeSummary))
        {
            prompt.AppendLine();
            prompt.AppendLine("HOST SUMMARY OF EARLIER OUTCOMES:");
            prompt.AppendLine(request.HostPriorOutcomeSummary);
        }
        prompt.AppendLine();
        prompt.AppendLine("FINAL OUTPUT:");
        prompt.AppendLine(output);
        prompt.AppendLine();
        prompt.AppendLine("TOOL RECEIPTS (" + ContinualAuditEvidenceEncoding.Instructions + "):");
        prompt.AppendLine(evidence);
        return prompt.ToString();
    }

    /// <summary>
    /// Only the router is required; the ledger and route authority are optional, and time falls
    /// back to the system clock.
    /// </summary>
    public ContinualObjectiveAcceptanceService(
        ILlmRouter router,
        IContinualAcceptanceRouteAuthority? routeAuthority = null,
        IContinualDeliveryAuditLedger? auditLedger = null,
        ILogger<ContinualObjectiveAcceptanceService>? logger = null,
        TimeProvider? timeProvider = null)
    {
        _router = router ?? throw new ArgumentNullException(nameof(router));
        _routeAuthority = routeAuthority;
        _auditLedger = auditLedger;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Null means the ledger shows a clean closure for this exact candidate. A properly rejected
    /// closure gives ClosedAuditHold; anything uncertain gives AuditClosureUnknownHold with
    /// EvaluationUnavailable set.
    /// </summary>
    private async Task<ContinualAcceptanceVerdict> InspectClosureAsync(
        ContinualAcceptanceRequest request, CancellationToken ct)
    {
        var objective = request.Objective;
        var candidate = objective?.VerificationCandidate;
        // A missing objective or candidate, or a candidate that no longer matches the final
        // output, is treated as binding drift without reading the ledger.
        if (objective is null || candidate is null ||
            !ContinualVerificationCandidatePolicy.Matches(objective, request.FinalOutput))
            return UnknownClosureHold(ContinualDeliveryAuditClosureReason.BindingDrift);
        ContinualDeliveryAuditClosure closure;
        try
        {
            closure = await _auditLedger!.InspectAsync(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Any non-cancellation failure while reading the ledger counts as missing or corrupt
            // proof.
            return UnknownClosureHold(ContinualDeliveryAuditClosureReason.MissingOrCorruptProof);
        }
        var expected = ContinualVerificationCandidatePolicy.Identity(candidate);
        var validReason = Enum.IsDefined(closure.Reason);
        // The closure must name the same candidate hash by ordinal comparison; an undefined reason
        // value counts as drift too.
        var exactIdentity = string.Equals(closure.CandidateSha256, expected, StringComparison.Ordinal);
        if (!validReason || !exactIdentity)
            return UnknownClosureHold(ContinualDeliveryAuditClosureReason.BindingDrift);
        // A clean closure carries no reason, no audit call id and no ordinal; any extra field
        // disqualifies it.
        var complete = closure.Kind == ContinualDeliveryAuditClosureKind.Closed &&
            closure.Reason == ContinualDeliveryAuditClosureReason.None &&
            closure.AuditCallId is null && closure.Ordinal is null;
        if (complete)
            return null;
        // A rejected closure must carry a real reason, a non-empty call id and an ordinal from 1
        // to MaximumAudits. For example, ordinal 0 or a Guid.Empty id falls through to the unknown
        // hold.
        var noCurrent = closure.Kind == ContinualDeliveryAuditClosureKind.ClosedRejected &&
            closure.Reason != ContinualDeliveryAuditClosureReason.None &&
            closure.AuditCallId is { } auditCallId && auditCallId != Guid.Empty && closure.Ordinal is { } ordinal && ordinal is >= 1 and <= ContinualDeliveryAuditProtocol.MaximumAudits;
        return noCurrent
            ? new(ContinualAcceptanceOutcome.ClosedAuditHold,
                ContinualDeliveryAuditClosure.Describe(closure.Reason))
            : UnknownClosureHold(closure.Reason == ContinualDeliveryAuditClosureReason.None
                ? ContinualDeliveryAuditClosureReason.MissingOrCorruptProof : closure.Reason);
    }

    private static ContinualAcceptanceVerdict UnknownClosureHold(ContinualDeliveryAuditClosureReason reason) =>
        new(ContinualAcceptanceOutcome.AuditClosureUnknownHold,
            ContinualDeliveryAuditClosure.Describe(reason)) { EvaluationUnavailable = true };

    /// <summary>
    /// Provider, model and provenance are overridden and fallback is disabled only when
    /// RequireExactRoute is set. JSON is forced, repair and retries are off, temperature is 0,
    /// streaming is off, and exactly one physical request is allowed.
    /// </summary>
    private static LlmRouterOptions AuditOptions(ContinualAcceptanceRequest request, CancellationToken ct) =>
        new()
        {
            SourceType = "continual-objective-delivery-audit",
            SourceId = request.ObjectiveId.ToString("N"),
            OverrideProvider = request.RequireExactRoute ? request.Provider : null,
            OverrideModel = request.RequireExactRoute ? request.Model : null,
            OverrideProvenance = request.RequireExactRoute
                ? request.ExactRouteProvenance : LlmOverrideProvenance.None,
            DisableFallback = request.RequireExactRoute, SuppressOutputTokenLimit = true,
            ForceJson = true, ExpectedFormat = "json_object", AllowTextJsonContractRepair = false, SuppressStructuredOutputRetry = true,
            SuppressFallbackOnResponseContentValidationFailure = true,
            Temperature = 0f, Interactivity = LlmInteractivity.Blocking,
            RequestCancellationToken = ct,
            RequestControl = new LlmRequestControl
            {
                MaxPhysicalRequests = 1,
                CancellationToken = ct,
            },
            GenerationParameters = new LlmGenerationParameters
            {
                Stream = false,
                StructuredOutput = LlmStructuredOutputMode.RequiredJsonObject,
            },
            RoutingUserText = request.ObjectiveText,
        };

    /// <summary>
    /// Grades the parsed reply without trusting it. Complete needs a known verdict, a present
    /// disposition property, a nonblank reason and valid references. Delivered needs completed or
    /// waiting_for_input when the objective is an action; every other verdict needs disposition
    /// JSON null.
    /// </summary>
    private static ContinualDeliveryAuditResponseShape DescribeAuditShape(ContinualDeliveryAudit audit,
        bool hostDispositionPresent, ContinualAcceptanceRequest request, bool actionAsk,
        DateTimeOffset observationCutoff)
    {
        var raw = ContinualDeliveryEvidence.NormalizeVerdict(audit.Verdict) switch
        {
            "delivered" => ContinualDeliveryAuditVerdictShape.Delivered,
            "retry" => ContinualDeliveryAuditVerdictShape.Retry,
            "needs_user_help" => ContinualDeliveryAuditVerdictShape.NeedsUserHelp,
            _ => ContinualDeliveryAuditVerdictShape.Invalid,
        };
        // An omitted property gives Missing; an explicit JSON null or an unrecognised string gives
        // Invalid.
        var disposition = !hostDispositionPresent ? ContinualDeliveryAuditDispositionShape.Missing :
            audit.HostDisposition?.Trim().ToLowerInvariant() switch
            {
                "completed" => ContinualDeliveryAuditDispositionShape.Completed,
                "waiting_for_input" => ContinualDeliveryAuditDispositionShape.WaitingForInput,
                _ => ContinualDeliveryAuditDispositionShape.Invalid,
            };
        var receiptRoles = request.Receipts.Select(r =>
        {
            // Support needs a dispatched, non-error, completed receipt of this objective whose
            // completion is not before its start. Observations also accept errors but must
            // complete by the cutoff.
            var success = r.ObjectiveId == request.ObjectiveId && r.WasDispatched && !r.IsError &&
                          r.State == ContinualToolReceiptState.Completed &&
                          r.CompletedAtUtc is { } successCompleted && successCompleted >= r.StartedAtUtc;
            var observation = r.ObjectiveId == request.ObjectiveId && r.WasDispatched &&
                              r.State == ContinualToolReceiptState.Completed &&
                              r.CompletedAtUtc is { } completed && completed >= r.StartedAtUtc &&
                              completed <= observationCutoff;
            return new DeliveryAuditReceipt(r.ToolCallId, success, observation);
        }).ToArray();
        var evidence = audit.EvidenceReferences; var observed = audit.ObservedReceiptReferences;
        // For non-delivered verdicts each cited id must match exactly one receipt in the right
        // role. Duplicate tool call ids count as two matches and fail, while empty lists pass.
        var refsValid = ContinualDeliveryEvidence.HasDistinctReferences(evidence, observed) && (raw == ContinualDeliveryAuditVerdictShape.Delivered
            ? ContinualDeliveryEvidence.HasValidReferences(evidence, observed, receiptRoles)
            : evidence.All(id => receiptRoles.Count(r => r.Reference == id && r.CompletedSuccessfully) == 1) &&
                observed.All(id => receiptRoles.Count(r => r.Reference == id && r.CompletedObservation) == 1));
        var reasonValid = !string.IsNullOrWhiteSpace(audit.Reason);
        var draft = raw != ContinualDeliveryAuditVerdictShape.Invalid && hostDispositionPresent &&
                    reasonValid && refsValid && (raw == ContinualDeliveryAuditVerdictShape.Delivered
                        ? !actionAsk || disposition is ContinualDeliveryAuditDispositionShape.Completed or
                            ContinualDeliveryAuditDispositionShape.WaitingForInput
                        : disposition == ContinualDeliveryAuditDispositionShape.Invalid && audit.HostDisposition is null);
        // Flags a delivered action that is otherwise well formed but lacks a usable host
        // disposition.
        var negativeLaunderingSignal = raw == ContinualDeliveryAuditVerdictShape.Delivered && actionAsk && reasonValid && refsValid &&
            disposition is ContinualDeliveryAuditDispositionShape.Missing or ContinualDeliveryAuditDispositionShape.Invalid;
        // ReasonPresent is always set true here; reasonValid and draft carry the actual checks.
        return new(1, raw, disposition,
            true, evidence.Count, true, observed.Count, refsValid, negativeLaunderingSignal)
        { ReasonPresent = true, ReasonValid = reasonValid, Complete = draft };
    }

    private static ContinualAcceptanceVerdict AuditUnavailable(string reason) =>
        new(ContinualAcceptanceOutcome.VerificationUnavailable, reason) { EvaluationUnavailable = true };

    /// <summary>
    /// Errors from sealing are discarded on purpose so the caller's verdict or exception stands.
    /// </summary>
    private static async Task SealSafelyAsync(
        IContinualDeliveryAuditLedger ledger,
        ContinualAcceptanceRequest request,
        ContinualDeliveryAuditReservation reservation)
    {
        try
        {
            await ledger.SealAsync(request, reservation, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any possible effect gives unavailable. So do receipts without errors. With neither, an
    /// information request without promise-like wording and without errors is Delivered; everything
    /// else becomes Retry marked unavailable.
    /// </summary>
    private static ContinualAcceptanceVerdict FallbackWhenAuditUnavailable(ContinualAcceptanceRequest request,
        bool actionAsk, bool looksPromissory, bool hasErrors, string reason)
    {
        if (request.HasPossibleSideEffects ||
            request.Receipts.Any(r => ContinualSideEffects.MayAffectTaskResources(r.SideEffect)))
            return new(ContinualAcceptanceOutcome.VerificationUnavailable, reason) { EvaluationUnavailable = true };
        if (!hasErrors && request.Receipts.Count > 0)
            return new(ContinualAcceptanceOutcome.VerificationUnavailable, reason) { EvaluationUnavailable = true };
        // Reaching here with no errors means zero receipts, because the previous check handled
        // error-free receipts.
        if (!actionAsk && !looksPromissory && !hasErrors)
            return ContinualAcceptanceVerdict.Delivered;
        return Retry(reason) with { EvaluationUnavailable = true };
    }

    private static ContinualAcceptanceVerdict Retry(string reason)
        => new(ContinualAcceptanceOutcome.Retry, reason);

    /// <summary>
    /// With possible effects the reason gains a do-not-repeat instruction; otherwise a plain Retry
    /// is returned.
    /// </summary>
    private static ContinualAcceptanceVerdict MissingOutput(bool possibleEffects, string reason)
        => possibleEffects
            ? new ContinualAcceptanceVerdict(
                ContinualAcceptanceOutcome.VerificationUnavailable,
                reason + " Retain and inspect the existing effects; do not execute the work again.")
                { EvaluationUnavailable = true }
            : Retry(reason);

    [GeneratedRegex(@"\b(?:i(?:'ll| will| am going to)|kicking off|once (?:i|we)|next i(?:'ll| will)|i need (?:you|access|a key)|do you have a preferred)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FuturePromiseRegex();

    /// <summary>
    /// Blank input gives "(empty)". A 1000-character message with max 400 keeps the first 400
    /// characters plus the truncation marker.
    /// </summary>
    private static string Truncate(string value, int max)
        => string.IsNullOrWhiteSpace(value) ? "(empty)" :
           value.Length <= max ? value : value[..max] + " …[truncated]";
}
