/*
 * Records one routing selection, successful or failed, as a durable audit entry. The router
 * options, the prior preference, the selection and the governor trace are projected into anonymous
 * objects, serialized into a single evidence JSON document, and appended with a flat set of
 * indexed fields through _routingAuditStore. Override detection feeds both the Actor and Trigger
 * fields and the IsUserOverride flag. Any failure while building or storing the entry is logged
 * and rethrown, so the caller never proceeds with a selection that has no stored audit record.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Each argument may be null apart from the identifiers and trace, so a failed selection with
    /// no model and no options still yields an entry. Every nested value is read through
    /// null-conditional access and becomes null or false in the record.
    /// </summary>
    private async Task AppendAuditSafelyAsync(
        string functionType,
        string prompt,
        string? correlationId,
        LlmRouterOptions? options,
        string? error,
        LlmFunctionPreference? before,
        bool requiresVision,
        RoutingSelectionTrace trace,
        LlmModelSelection? selection,
        Exception? failure)
    {
        // This is sanitized once, outside the try, and the same value then feeds both Reason and
        // Error. Because it sits before the try, an exception raised here is not wrapped by the
        // catch below.
        string? sanitizedError = RoutingDiagnosticSanitizer.Sanitize(error, 2000);

        try
        {
            // An override counts only when both provider and model are non-blank. A provider set
            // with a blank model is audited as no override, and Actor and Trigger then take the
            // router's own values.
            bool hasOverride = !string.IsNullOrWhiteSpace(options?.OverrideProvider)
                && !string.IsNullOrWhiteSpace(options.OverrideModel);
            // Explicit user status needs both a complete override and UserExplicit provenance. A
            // UserExplicit provenance with no provider or model does not mark the entry as a user
            // override.
            bool isExplicitOverride = hasOverride
                && options?.OverrideProvenance == LlmOverrideProvenance.UserExplicit;
            SydeTor.Abstractions.LlmRouting.ModelScoutRuntimeDecisionReceipt? receipt =
                selection?.ModelScoutDecisionReceipt;
            // The function evidence is taken from the scout receipt on the selection. It is null
            // whenever there is no selection or no receipt, which also turns off its fallback role
            // for BenchmarkSuiteSha256 below.
            ModelScoutFunctionEvidenceReceipt? functionEvidence = receipt?.FunctionEvidence;
            // Classification is based only on the exception passed in. It goes into the evidence
            // JSON as failureScope, and it is present even when the selection succeeded.
            string rejectionScope = ClassifySelectionFailureScope(failure);
            // The null-forgiving operator is sound here because hasOverride being true already
            // proves that options is non-null.
            var requestedOverride = hasOverride
                ? new
                {
                    provider = options!.OverrideProvider,
                    model = options.OverrideModel,
                }
                : null;
            // This snapshots the validated admission receipt field by field, with its enum values
            // stored as strings, so the stored JSON stays readable.
            var admissionReceipt = selection?.ValidatedAdmissionReceipt is { } receiptValue
                ? new
                {
                    functionType = receiptValue.FunctionType,
                    provider = receiptValue.Provider,
                    model = receiptValue.Model,
                    source = receiptValue.Source,
                    admissionMode = receiptValue.AdmissionMode.ToString(),
                    policyLane = receiptValue.PolicyLane.ToString(),
                    proofIdentitySha256 = receiptValue.ProofIdentitySha256,
                    promptSha256 = receiptValue.PromptSha256,
                    suiteSha256 = receiptValue.SuiteSha256,
                    evaluatedAtUtc = receiptValue.EvaluatedAtUtc,
                    expiresAtUtc = receiptValue.ExpiresAtUtc,
                }
                : null;
            // The route configured before this decision is kept so that the entry can show the
            // change from the previous preference to the new selection. userPinned is derived from
            // the PinnedByUserAt timestamp, not from a stored flag.
            var configuredRoute = before is null
                ? null
                : new
                {
                    provider = before.PreferredProvider,
                    model = before.PreferredModel,
                    fallbackProvider = before.FallbackProvider,
                    fallbackModel = before.FallbackModel,
                    updatedBy = before.UpdatedBy,
                    userPinned = LlmPreferenceAuthors.IsUserPinned(before.PinnedByUserAt),
                };
            // Properties listed without a name keep their own names as JSON keys. Only the enum
            // CapabilityEvidenceKind is converted to a string.
            var selectedCandidate = selection is null
                ? null
                : new
                {
                    provider = selection.Provider,
                    model = selection.Model,
                    fallbackProvider = selection.FallbackProvider,
                    fallbackModel = selection.FallbackModel,
                    selection.IsDefault,
                    selection.IsUserPinned,
                    selection.SupportsToolUse,
                    selection.SupportsStructuredOutput,
                    selection.MaxContextTokens,
                    selection.CapabilityEvidenceSource,
                    selection.CapabilityScore,
                    capabilityEvidenceKind = selection.CapabilityEvidenceKind.ToString(),
                    selection.Reason,
                };
            // Provenance kind and operator clearance are grouped under a nested provenance object.
            // The remaining receipt fields sit flat beside the hash, score and runtime identity
            // values.
            var functionEvidenceReceipt = functionEvidence is null
                ? null
                : new
                {
                    functionType = functionEvidence.FunctionType,
                    provider = functionEvidence.Provider,
                    model = functionEvidence.Model,
                    source = functionEvidence.Source,
                    proofIdentitySha256 = functionEvidence.ProofIdentitySha256,
                    suiteSha256 = functionEvidence.SuiteSha256,
                    evaluatedAtUtc = functionEvidence.EvaluatedAtUtc,
                    expiresAtUtc = functionEvidence.ExpiresAtUtc,
                    weightedScore = functionEvidence.WeightedScore,
                    passRate = functionEvidence.PassRate,
                    criticalFailures = functionEvidence.CriticalFailures,
                    parseFailures = functionEvidence.ParseFailures,
                    caseCount = functionEvidence.CaseCount,
                    hardwareBucket = functionEvidence.HardwareBucket,
                    clearanceTier = functionEvidence.ClearanceTier,
                    bundleVersion = functionEvidence.BundleVersion,
                    executionContractId = functionEvidence.ExecutionContractId,
                    runtimeVersion = functionEvidence.RuntimeVersion,
                    executionRuntimeIdentity = functionEvidence.ExecutionRuntimeIdentity,
                    evidenceScope = functionEvidence.EvidenceScope,
                    sourceFunctionType = functionEvidence.SourceFunctionType,
                    provenance = new
                    {
                        kind = functionEvidence.ProvenanceKind,
                        operatorCleared = functionEvidence.OperatorCleared,
                    },
                };
            // The effective requirements merge the selection with the options. Boolean flags are
            // OR-ed, so a true value on either side wins: for example, selection
            // RequireCurrentFunctionEvidence false with options true records true. The capability
            // floor and the tier are combined by StrongerCapabilityFloor and StrongerRequiredTier,
            // and context values are null when the selection has no Context.
            var requirements = new
            {
                requiresVision = requiresVision,
                requiresToolUse = options?.RequiresToolUse == true,
                requiresStructuredOutput = options?.RequiresStructuredOutput == true,
                minimumContextTokens = options?.MinimumContextTokens,
                minimumCapabilityScore = StrongerCapabilityFloor(
                    selection?.MinimumCapabilityScore,
                    options?.MinimumCapabilityScore),
                requireMeasuredCapabilityScore = selection?.RequireMeasuredCapabilityScore == true
                    || options?.RequireMeasuredCapabilityScore == true,
                requiredTier = StrongerRequiredTier(
                    selection?.RequiredTier,
                    options?.RequiredTier)?.ToString(),
                blockWeakerPolicyFallback = selection?.BlockWeakerPolicyFallback == true
                    || options?.BlockWeakerPolicyFallback == true,
                requireCurrentFunctionEvidence = selection?.RequireCurrentFunctionEvidence == true
                    || options?.RequireCurrentFunctionEvidence == true,
                requireCurrentWorkloadSizing = options?.RequireCurrentWorkloadSizing == true,
                estimatedOutputTokens = ResolveEstimatedOutputTokens(options),
                disableFallback = options?.DisableFallback == true,
                overrideProvenance = options?.OverrideProvenance.ToString(),
                interactivity = selection?.Context?.Interactivity.ToString(),
                privacy = selection?.Context?.PrivacyClass.ToString(),
                urgency = selection?.Context?.Urgency.ToString(),
                latencyBudgetMs = selection?.Context?.LatencyBudgetMs,
            };
            // Select is lazy, so this projection runs only when JsonSerializer enumerates it
            // below, still inside the try. Failures inside the trace data therefore surface at
            // serialization and are wrapped by the catch. Each free-text trace value is sanitized
            // with its own limit, for example 80 for provider and 512 for reason.
            var governorCalls = trace.GovernorCalls.Select(call => new
            {
                call.HardSafetyOnly,
                advisorName = RoutingDiagnosticSanitizer.Sanitize(call.AdvisorName, 160),
                policyKind = call.PolicyKind.ToString(),
                call.Priority,
                routingPolicy = new
                {
                    call.Policy.MonthlyCloudBudgetUsd,
                    call.Policy.UrgencyBoostMonthlyBudgetUsd,
                    call.Policy.BudgetPressureThreshold,
                    call.Policy.SubscriptionQuotaThreshold,
                    call.Policy.AllowUrgencyBoost,
                    call.Policy.AllowMeteredPipelineFallback,
                    call.Policy.MeteredPipelineDailyCapUsd,
                    call.Policy.ModelScoutCapabilityWeight,
                    call.Policy.ModelScoutSpeedWeight,
                    call.Policy.ModelScoutCostWeight,
                    call.Policy.UseCustomModelScoutWeights,
                },
                budgetPressure = new
                {
                    call.BudgetPressure.MonthToDateUsd,
                    call.BudgetPressure.MonthlyBudgetUsd,
                    call.BudgetPressure.BurnFraction,
                    call.BudgetPressure.ProjectedMonthUsd,
                },
                evaluations = call.Evaluations.Select(evaluation => new
                {
                    advisorName = RoutingDiagnosticSanitizer.Sanitize(evaluation.AdvisorName, 160),
                    policyKind = evaluation.PolicyKind.ToString(),
                    evaluation.Priority,
                    evaluation.Recommended,
                    provider = RoutingDiagnosticSanitizer.Sanitize(evaluation.Provider, 80),
                    model = RoutingDiagnosticSanitizer.Sanitize(evaluation.Model, 240),
                    evaluation.PersistPreference,
                    reason = RoutingDiagnosticSanitizer.Sanitize(evaluation.Reason, 512),
                    errorMessage = RoutingDiagnosticSanitizer.Sanitize(evaluation.ErrorMessage, 512),
                }),
                candidates = call.Candidates.Select(candidate => new
                {
                    advisorName = RoutingDiagnosticSanitizer.Sanitize(candidate.AdvisorName, 160),
                    policyKind = candidate.PolicyKind.ToString(),
                    candidate.Priority,
                    provider = RoutingDiagnosticSanitizer.Sanitize(candidate.Provider, 80),
                    model = RoutingDiagnosticSanitizer.Sanitize(candidate.Model, 240),
                    fallbackProvider = RoutingDiagnosticSanitizer.Sanitize(candidate.FallbackProvider, 80),
                    fallbackModel = RoutingDiagnosticSanitizer.Sanitize(candidate.FallbackModel, 240),
                    candidate.MinimumCapabilityScore,
                    candidate.RequireMeasuredCapabilityScore,
                    requiredTier = candidate.RequiredTier?.ToString(),
                    candidate.BlockWeakerPolicyFallback,
                    candidate.RequireCurrentFunctionEvidence,
                    candidate.RequiresVision,
                    candidate.SupportsToolUse,
                    candidate.SupportsStructuredOutput,
                    candidate.MaxContextTokens,
                    capabilityEvidenceSource = RoutingDiagnosticSanitizer.Sanitize(candidate.CapabilityEvidenceSource, 256),
                    candidate.PersistPreference,
                    reason = RoutingDiagnosticSanitizer.Sanitize(candidate.Reason, 512),
                }),
            });
            // All projections are combined into one document with RoutingAuditJsonOptions.
            // modelScoutDecision holds the receipt object itself rather than a projection, so it
            // is written in whatever form the serializer gives that type.
            string evidenceJson = JsonSerializer.Serialize(
                new
                {
                    failureScope = rejectionScope,
                    requestedOverride,
                    validatedAdmission = admissionReceipt,
                    configuredRoute,
                    selectedCandidate,
                    modelScoutDecision = receipt,
                    functionEvidence = functionEvidenceReceipt,
                    requirements,
                    governorCalls,
                },
                RoutingAuditJsonOptions);
            // Actor resolves three ways. An explicit override gives options.UserId, or "user" when
            // that is null. No override gives "llm-router". An override with any other provenance
            // gives "llm-router:" plus the lowercased provenance name. Trigger follows the same
            // split, using ClassifySelectionTrigger on the selection reason only when there is no
            // override. Context joins the three context enums with slashes. Reason falls back to
            // the sanitized error when there is no selection. Succeeded checks the raw error, so
            // any non-null error marks the entry failed even when a model was returned.
            // BenchmarkSuiteSha256 prefers the admission receipt hash and otherwise uses the
            // function evidence hash.
            await _routingAuditStore.AppendAsync(new LlmRoutingAuditEntry
            {
                EventKind = "selection",
                Actor = isExplicitOverride
                    ? options?.UserId ?? "user"
                    : !hasOverride
                        ? "llm-router"
                        : $"llm-router:{(options?.OverrideProvenance.ToString().ToLowerInvariant() ?? "unspecified")}",
                Trigger = !hasOverride
                    ? ClassifySelectionTrigger(selection?.Reason)
                    : "explicit-override:" + (options?.OverrideProvenance.ToString().ToLowerInvariant() ?? "unspecified"),
                FunctionType = functionType,
                Context = selection?.Context is { } context
                    ? $"{context.Interactivity}/{context.PrivacyClass}/{context.Urgency}"
                    : null,
                BeforeProvider = before?.PreferredProvider,
                BeforeModel = before?.PreferredModel,
                AfterProvider = selection?.Provider,
                AfterModel = selection?.Model,
                FallbackProvider = selection?.FallbackProvider,
                FallbackModel = selection?.FallbackModel,
                AdvisorOrPolicy = selection?.Reason,
                Reason = selection?.Reason ?? sanitizedError,
                EvidenceJson = evidenceJson,
                PromptSha256 = ComputeHash(prompt),
                // Deliberately evidence-only. Never alter audit status, lifecycle,
                // or runtime selection based on benchmark receipt identity.
                BenchmarkPromptSha256 = selection?.ValidatedAdmissionReceipt?.PromptSha256,
                BenchmarkSuiteSha256 = selection?.ValidatedAdmissionReceipt?.SuiteSha256
                    ?? functionEvidence?.SuiteSha256,
                CorrelationId = correlationId,
                SessionId = options?.SessionId,
                TurnId = options?.TurnId,
                IsUserOverride = isExplicitOverride,
                Succeeded = selection is not null && error is null,
                Error = sanitizedError,
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Durable audit is part of the router contract. Surface the exact
            // failure boundary to callers instead of returning a model as if its
            // provenance had been durably recorded.
            _logger.LogError(
                ex,
                "Failed to append routing audit for {FunctionType}",
                functionType);
            // The original exception is kept as the inner exception, while the message names only
            // the function type. Callers therefore receive this exception in place of a selection.
            throw new InvalidOperationException(
                $"Routing selection for '{functionType}' was blocked because its audit receipt could not be committed.",
                ex);
        }
    }
}
