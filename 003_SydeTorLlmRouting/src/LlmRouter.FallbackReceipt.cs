/*
 * Records a runtime fallback before it runs, so that a paid fallback cannot execute without a
 * committed audit record. The method works out whether the primary choice was user- or
 * profile-pinned or picked by the lane router, and applies the matching admission check. It then
 * loads the routing policy, the budget pressure and the automatic cost limit, and packs the
 * requirements, the spend figures and the Model Scout evidence into one audit entry. Any failure
 * except a mission budget overrun is logged and rethrown as a persistence exception, which stops
 * the fallback.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

/// <summary>
/// Central public API for model selection by SydeTor swarm lanes.
/// </summary>
public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Returns only after the audit entry is stored, so callers must await it before running the
    /// fallback.
    /// </summary>
    private async Task AppendFallbackSelectionReceiptAsync(
        LlmModelSelection primary,
        LlmModelSelection fallback,
        string functionType,
        string reason,
        string prompt,
        LlmRouterOptions? options = null,
        bool requiresVision = false,
        bool requiresToolUse = false)
    {
        // Decision evidence is operative evidence: if it cannot be persisted, the
        // paid fallback cannot borrow authority from a later or nonexistent record.
        try
        {
            // The fallback counts as pinned when the primary was pinned or the options carry
            // ExplicitUser or Profile provenance. With null options, only the primary's own flag
            // decides.
            var userPinned = primary.IsUserPinned ||
                options?.OverrideProvenance is LlmOverrideProvenance.ExplicitUser
                    or LlmOverrideProvenance.Profile;
            var automatic = primary.SelectedByLaneRouter || fallback.SelectedByLaneRouter;
            // A fallback that is neither pinned nor picked by the lane router can only proceed on
            // a Model Scout receipt. Without one it throws here, and the catch below turns that
            // into a blocked fallback.
            if (!userPinned && !automatic && fallback.ModelScoutDecisionReceipt is null)
                throw new InvalidOperationException(
                    "An automatic runtime fallback has no Model Scout decision receipt.");
            // Pinned fallbacks are admitted under the "exact-user" label and lane-router fallbacks
            // under "manual". A fallback that reaches this point by its receipt alone gets no
            // admission call.
            if (userPinned)
                ModelScoutExecutionAdmission.AdmitExactConstraint(functionType, fallback, "exact-user");
            else if (automatic)
                ModelScoutExecutionAdmission.AdmitExactConstraint(functionType, fallback, "manual");
            // Without a policy store the default policy is used. A stored policy is passed through
            // NormalizeUntrusted before its budget figure goes into the evidence.
            var policy = _routingPolicyStore is null
                ? RoutingPolicy.Default
                : RoutingPolicy.NormalizeUntrusted(
                    await _routingPolicyStore.GetAsync().ConfigureAwait(false));
            // Without a pressure source, the unconstrained snapshot supplies the month-to-date,
            // burn and projection figures.
            var budgetPressure = _budgetPressureSource is null
                ? BudgetPressureSnapshot.Unconstrained
                : await _budgetPressureSource.GetCurrentAsync().ConfigureAwait(false);
            // Pinned fallbacks record no automatic cost limit (null), because explicit authority
            // replaces the automatic spend cap.
            decimal? automaticCostLimitUsd = userPinned
                ? null
                : await GetAutomaticFallbackCostLimitAsync().ConfigureAwait(false);

            // The receipt may be null on the pinned or lane-router paths, so functionEvidence, the
            // estimated cost and the suite hash then become null as well.
            var receipt = fallback.ModelScoutDecisionReceipt;
            var functionEvidence = receipt?.FunctionEvidence;
            var auditStore = _routingAuditStore;
            // Free-text fields are cut by the sanitizer to 160, 80 or 240 characters, and an
            // unusable function type falls back to "unknown-function". Each requirement flag is
            // true when the argument, the options or the function type asks for it. For example,
            // requiresVision=false with options.RequiresVision=true records true. Capability floor
            // and tier keep the stronger of the fallback and option values. Only a hash of the
            // prompt is stored, and Succeeded=true marks admission, since nothing has run yet.
            var audit = new LlmRoutingAuditEntry
            {
                EventKind = "selection",
                Actor = userPinned ? options?.UserId ?? "user-or-profile" : "llm-router",
                Trigger = "runtime-fallback-selection",
                FunctionType = RoutingDiagnosticSanitizer.Sanitize(functionType, 160)
                    ?? "unknown-function",
                Context = fallback.Context is null
                    ? null
                    : $"{fallback.Context.Interactivity}/{fallback.Context.PrivacyClass}/{fallback.Context.Urgency}",
                BeforeProvider = RoutingDiagnosticSanitizer.Sanitize(primary.Provider, 80),
                BeforeModel = RoutingDiagnosticSanitizer.Sanitize(primary.Model, 240),
                AfterProvider = RoutingDiagnosticSanitizer.Sanitize(fallback.Provider, 80),
                AfterModel = RoutingDiagnosticSanitizer.Sanitize(fallback.Model, 240),
                // This specific entry has its own execution-admission evidence. Do not
                // let it borrow an unrelated Advisor or earlier router correlation.
                AdvisorOrPolicy = "Model Scout runtime fallback admission",
                Reason = "The selected route failed; this exact fallback passed the recorded capability, privacy, and spend envelope before execution.",
                EvidenceJson = JsonSerializer.Serialize(new
                {
                    state = "admitted-before-execution",
                    reason = RoutingDiagnosticSanitizer.Sanitize(reason, 160),
                    explicitAuthority = userPinned,
                    modelScoutDecision = receipt,
                    functionEvidence,
                    requirements = new
                    {
                        requiresVision = requiresVision || (options?.RequiresVision ?? false)
                            || ModelScoutFunctionRequirements.RequiresVision(functionType),
                        requiresToolUse = requiresToolUse || (options?.RequiresToolUse ?? false)
                            || ModelScoutFunctionRequirements.RequiresToolUse(functionType),
                        requiresStructuredOutput = options?.RequiresStructuredOutput ?? false,
                        minimumContextTokens = options?.MinimumContextTokens,
                        minimumCapabilityScore = StrongerCapabilityFloor(
                            fallback.MinimumCapabilityScore,
                            options?.MinimumCapabilityScore),
                        requireMeasuredCapabilityScore =
                            fallback.RequireMeasuredCapabilityScore
                            || (options?.RequireMeasuredCapabilityScore ?? false),
                        requiredTier = StrongerRequiredTier(
                            fallback.RequiredTier,
                            options?.RequiredTier)?.ToString(),
                        blockWeakerPolicyFallback = fallback.BlockWeakerPolicyFallback
                            || (options?.BlockWeakerPolicyFallback ?? false),
                        requireCurrentFunctionEvidence =
                            fallback.RequireCurrentFunctionEvidence == true
                            || (options?.RequireCurrentFunctionEvidence ?? false),
                        disableFallback = options?.DisableFallback ?? false,
                        overrideProvenance = options?.OverrideProvenance.ToString(),
                    },
                    spendEvaluation = new
                    {
                        metered = await IsMeteredApiProviderAsync(fallback.Provider),
                        explicitAuthority = userPinned,
                        automaticCostLimitUsd,
                        selectedEstimatedCostUsd = receipt?.Selected.EstimatedCostUsd,
                        policy.MonthlyCloudBudgetUsd,
                        budgetPressure.MonthToDateUsd,
                        budgetPressure.BurnFraction,
                        budgetPressure.ProjectedMonthUsd,
                    },
                }, RoutingAuditJsonOptions),
                PromptSha256 = ComputeHash(prompt),
                BenchmarkSuiteSha256 = functionEvidence?.SuiteSha256,
                CorrelationId = fallback.AuditCorrelationId,
                SessionId = options?.SessionId,
                TurnId = options?.TurnId,
                IsUserOverride = userPinned,
                Succeeded = true,
            };
            // When no audit store is configured, this dereference throws, and the fallback is
            // blocked through the catch below.
            await auditStore!.AppendAsync(audit).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not MissionBudgetExceededException)
        {
            // Logs the original error with the function type and the fallback provider and model,
            // before it is wrapped.
            _logger.LogError(ex,
                "Failed to append pre-execution fallback selection receipt for {FunctionType} on {Provider}/{Model}",
                functionType, fallback.Provider, fallback.Model);
            // The original exception is kept as the inner exception. A
            // MissionBudgetExceededException is left out by the filter and reaches the caller
            // unchanged.
            throw new RoutingAuditPersistenceException(
                $"Fallback execution for '{functionType}' was blocked because its selection receipt could not be committed.",
                ex);
        }
    }
}
