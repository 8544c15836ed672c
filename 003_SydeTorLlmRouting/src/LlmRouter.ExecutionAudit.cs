/*
 * Writes the two durable audit receipts that bracket each provider call the router makes.
 * RecordExecutionStartAsync runs first. It reserves a physical attempt, obtains an admission mode,
 * pins the first selection in any typed-JSON scope, and appends an "execution-started" row.
 * RecordExecutionAuditAsync runs after the call and appends the "execution" outcome row, plus a
 * second terminal row when the route is a route-survival alternate. Both rows carry the model's
 * audit correlation id, session and turn, so a started row can be matched to its outcome. Any
 * failure to append becomes a RoutingAuditPersistenceException, while a
 * MissionBudgetExceededException always passes through unwrapped.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Builds the outcome row from the selection and the call's measurements. The succeeded and
    /// error arguments describe the provider call, while fallbackUsed only changes the trigger, the
    /// fixed reason text and the evidence flag. Callers must treat any exception from here as the
    /// response being withheld.
    /// </summary>
    private async Task RecordExecutionAuditAsync(
        string functionType,
        LlmModelSelection model,
        LlmRouterOptions? options,
        bool succeeded,
        bool fallbackUsed,
        long responseTimeMs,
        int totalTokens,
        decimal estimatedCost,
        string? error)
    {
        // The whole append, including the optional second route-survival row, sits in one try so
        // that a failure in either is handled the same way.
        try
        {
            // Both may be null, and evidence is only read through null-conditional paths below. A
            // route without a scout decision therefore still produces a row, with null decision
            // fields and a null BenchmarkSuiteSha256.
            ModelScoutRuntimeDecisionReceipt? receipt = model.ModelScoutDecisionReceipt;
            ModelScoutFunctionEvidenceReceipt? evidence = receipt?.FunctionEvidence;
            // Context is written as three slash-separated parts,
            // Interactivity/PrivacyClass/Urgency, or left null when the selection carries no
            // context. The transport contract id is null when the registry's provider does not
            // implement ILlmProviderExecutionContract. IsUserOverride is false when options is
            // null, since a null provenance never equals User.
            await _routingAuditStore.AppendAsync(new LlmRoutingAuditEntry
            {
                EventKind = "execution",
                Actor = "llm-router",
                Trigger = fallbackUsed ? "fallback-execution" : "selected-route-execution",
                FunctionType = RoutingDiagnosticSanitizer.Sanitize(functionType, 160) ?? "unknown-function",
                Context = model.Context is null ? null : $"{model.Context.Interactivity}/{model.Context.PrivacyClass}/{model.Context.Urgency}",
                AfterProvider = RoutingDiagnosticSanitizer.Sanitize(model.Provider, 80),
                AfterModel = RoutingDiagnosticSanitizer.Sanitize(model.Model, 240),
                AdvisorOrPolicy = RoutingDiagnosticSanitizer.Sanitize(model.Reason, 1000),
                Reason = fallbackUsed
                    ? "The selected route failed or was unavailable, so the router executed the correlated fallback."
                    : "Executed the selected route.",
                EvidenceJson = JsonSerializer.Serialize(new
                {
                    fallbackUsed,
                    responseTimeMs,
                    totalTokens,
                    estimatedCost,
                    transportContract = (_providerRegistry.GetProvider(model.Provider) as ILlmProviderExecutionContract)?.GetExecutionContract(model.Model).ExecutionContractId,
                    overrideProvenance = options?.OverrideProvenance.ToString(),
                    modelScoutDecision = receipt,
                    functionEvidence = evidence is null ? null : new
                    {
                        functionType = evidence.FunctionType,
                        provider = evidence.Provider,
                        model = evidence.Model,
                        source = evidence.Source,
                        proofIdentitySha256 = evidence.ProofIdentitySha256,
                        suiteSha256 = evidence.SuiteSha256,
                        evaluatedAtUtc = evidence.EvaluatedAtUtc,
                        expiresAtUtc = evidence.ExpiresAtUtc,
                        weightedScore = evidence.WeightedScore,
                        passRate = evidence.PassRate,
                        criticalFailures = evidence.CriticalFailures,
                        parseFailures = evidence.ParseFailures,
                        caseCount = evidence.CaseCount,
                        hardwareBucket = evidence.HardwareBucket,
                        clearanceTier = evidence.ClearanceTier,
                        bundleVersion = evidence.BundleVersion,
                        executionContractId = evidence.ExecutionContractId,
                        runtimeVersion = evidence.RuntimeVersion,
                        executionRuntimeIdentity = evidence.ExecutionRuntimeIdentity,
                        evidenceScope = evidence.EvidenceScope,
                        sourceFunctionType = evidence.SourceFunctionType,
                        provenance = new { kind = evidence.ProvenanceKind, operatorCleared = evidence.OperatorCleared }
                    }
                }, RoutingAuditJsonOptions),
                CorrelationId = model.AuditCorrelationId,
                SessionId = options?.SessionId,
                TurnId = options?.TurnId,
                IsUserOverride = options?.OverrideProvenance == LlmOverrideProvenance.User,
                Succeeded = succeeded,
                Error = RoutingDiagnosticSanitizer.Sanitize(error, 2000),
                BenchmarkSuiteSha256 = evidence?.SuiteSha256
            }).ConfigureAwait(false);
            // A route-survival alternate records its own terminal outcome, correlated
            // to the degraded primary just logged above. It is one event in this same
            // single-writer chain, so cross-route ordering holds. A caller cancellation,
            // or a failure after the request was cancelled, is not recorded as terminal.
            if (IsRouteSurvivalAlternate(model)
                && !IsCallerCancellationTerminal(error)
                && !(IsRequestCancellationRequested(options) && !succeeded))
            {
                // Runs only after the primary row has been appended, so the alternate's terminal
                // row always follows it in the store.
                await AppendRouteSurvivalTerminalAuditAsync(
                    functionType, model, options, succeeded, fallbackUsed,
                    responseTimeMs, totalTokens, estimatedCost, error).ConfigureAwait(false);
            }
        }
        catch (RoutingAuditPersistenceException)
        {
            // Rethrown as is, so a persistence failure raised by the nested terminal append is not
            // wrapped a second time.
            throw;
        }
        catch (Exception ex) when (ex is not MissionBudgetExceededException)
        {
            // Any other failure is logged and converted, except a budget overrun, which propagates
            // unchanged. The message tells callers that the call already ran but its result must
            // not be returned.
            _logger.LogError(ex, "Failed to append execution audit for {FunctionType} on {Provider}/{Model}",
                functionType, model.Provider, model.Model);
            throw new RoutingAuditPersistenceException(
                $"The model call completed, but its execution receipt could not be committed for '{functionType}'. "
                + "The response is withheld to prevent unaudited execution.", ex);
        }
    }

    // Every route must leave a forensic trace BEFORE the provider is invoked.
    // Streaming work can then be reconstructed after a hang, crash, cancellation,
    // or partially consumed stream, with the crash window reduced to the startup
    // append itself. The started row only records admission/route intent; a
    // terminal row follows through the same persistence invariant after provider
    // completion or failure.
    private async Task RecordExecutionStartAsync(
        string functionType,
        LlmModelSelection model,
        Dictionary<string, object> physicalSettings,
        int inputCount,
        bool embedding,
        IToolUseProvider? toolTransport,
        LlmRouterOptions? options,
        bool fallbackUsed)
    {
        // Reservation and admission happen outside the try, so their exceptions, including budget
        // overruns, reach the caller unwrapped. If either one throws, no started row is written.
        await ReservePhysicalAttemptAsync(model, physicalSettings, inputCount, embedding, toolTransport,
            options?.LocalInferenceRoute).ConfigureAwait(false);
        // The admission mode returned here is stored in the started row's evidence as
        // admissionMode.
        string admissionMode = await AdmitScoutExecutionAsync(functionType, model, options).ConfigureAwait(false);

        // The typed-structured-JSON scope must persist the FIRST committed attempt,
        // BEFORE the provider executes. Fallback classification needs the immutable
        // first route recorded before execution begins.
        TypedJsonAttemptScope? typedScope = TypedJsonScope.Value;
        // When no typed-JSON scope is active, nothing is pinned and the call proceeds as a plain
        // route.
        if (typedScope is not null)
        {
            // The ??= keeps only the first selection: a later fallback attempt in the same scope
            // finds it set and leaves it unchanged. It is assigned before the append, so it stays
            // set even if the receipt below fails.
            typedScope.InitialSelection ??= model;
        }

        // PRE-INVOCATION INVARIANT: if this durable receipt cannot be committed,
        // no provider is contacted.
        try
        {
            // Uses the same nullable decision and evidence reads as the outcome row, so both rows
            // carry identical evidence fields for the same selection.
            ModelScoutRuntimeDecisionReceipt? receipt = model.ModelScoutDecisionReceipt;
            ModelScoutFunctionEvidenceReceipt? evidence = receipt?.FunctionEvidence;
            // Succeeded is true and Error is left unset because this row records only admission
            // and intent. The evidence state "pending" marks that the provider outcome is still
            // unknown and must be supplied by RecordExecutionAuditAsync under the same correlation
            // id.
            await _routingAuditStore.AppendAsync(new LlmRoutingAuditEntry
            {
                EventKind = "execution-started",
                Actor = "llm-router",
                Trigger = fallbackUsed ? "fallback-execution-started" : "selected-execution-started",
                FunctionType = RoutingDiagnosticSanitizer.Sanitize(functionType, 160) ?? "unknown-function",
                Context = model.Context is null
                    ? null
                    : $"{model.Context.Interactivity}/{model.Context.PrivacyClass}/{model.Context.Urgency}",
                AfterProvider = RoutingDiagnosticSanitizer.Sanitize(model.Provider, 80),
                AfterModel = RoutingDiagnosticSanitizer.Sanitize(model.Model, 240),
                AdvisorOrPolicy = RoutingDiagnosticSanitizer.Sanitize(model.Reason, 1000),
                Reason = fallbackUsed
                    ? "A correlated fallback provider call is starting; a terminal execution receipt must follow."
                    : "The selected provider call is starting; a terminal execution receipt must follow.",
                EvidenceJson = JsonSerializer.Serialize(new
                {
                    fallbackUsed,
                    admissionMode,
                    state = "pending",
                    transportContract = (_providerRegistry.GetProvider(model.Provider)
                        as ILlmProviderExecutionContract)?.GetExecutionContract(model.Model).ExecutionContractId,
                    overrideProvenance = options?.OverrideProvenance.ToString(),
                    modelScoutDecision = receipt,
                    functionEvidence = evidence is null ? null : new
                    {
                        functionType = evidence.FunctionType,
                        provider = evidence.Provider,
                        model = evidence.Model,
                        source = evidence.Source,
                        proofIdentitySha256 = evidence.ProofIdentitySha256,
                        suiteSha256 = evidence.SuiteSha256,
                        evaluatedAtUtc = evidence.EvaluatedAtUtc,
                        expiresAtUtc = evidence.ExpiresAtUtc,
                        weightedScore = evidence.WeightedScore,
                        passRate = evidence.PassRate,
                        criticalFailures = evidence.CriticalFailures,
                        parseFailures = evidence.ParseFailures,
                        caseCount = evidence.CaseCount,
                        hardwareBucket = evidence.HardwareBucket,
                        clearanceTier = evidence.ClearanceTier,
                        bundleVersion = evidence.BundleVersion,
                        executionContractId = evidence.ExecutionContractId,
                        runtimeVersion = evidence.RuntimeVersion,
                        executionRuntimeIdentity = evidence.ExecutionRuntimeIdentity,
                        evidenceScope = evidence.EvidenceScope,
                        sourceFunctionType = evidence.SourceFunctionType,
                        provenance = new { kind = evidence.ProvenanceKind, operatorCleared = evidence.OperatorCleared }
                    }
                }, RoutingAuditJsonOptions),
                CorrelationId = model.AuditCorrelationId,
                SessionId = options?.SessionId,
                TurnId = options?.TurnId,
                IsUserOverride = options?.OverrideProvenance == LlmOverrideProvenance.User,
                Succeeded = true,
                BenchmarkSuiteSha256 = evidence?.SuiteSha256
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not MissionBudgetExceededException)
        {
            // Budget overruns are excluded by the filter and propagate as is. Every other failure
            // blocks the call, including an exception from the evidence serialization or from the
            // provider-registry lookup.
            _logger.LogError(ex, "Failed to append execution-start receipt for {FunctionType} on {Provider}/{Model}",
                functionType, model.Provider, model.Model);
            // Throwing here stops the caller before it contacts the provider, which is the
            // pre-invocation invariant stated above.
            throw new RoutingAuditPersistenceException(
                $"The model call was not started because its pending execution receipt could not be committed for '{functionType}'.",
                ex);
        }
    }
}
