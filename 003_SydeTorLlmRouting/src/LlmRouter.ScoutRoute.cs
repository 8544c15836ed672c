/*
 * Picks a provider and model for one call by asking Model Scout for a recommendation. RouteAsync
 * first merges the prior selection's requirements with the per-call options and loads the stored
 * routing policy. It builds a recommendation request from them, then filters the decision down to
 * executable candidates. If that yields nothing and current evidence is not required, it filters a
 * second time. The first survivor becomes the choice and the second the fallback. It returns null
 * when no route exists, but throws when an explicit model request cannot be met.
 */
#region Using Directives
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Services;

using Microsoft.Extensions.Logging;
using Task = System.Threading.Tasks.Task;
#endregion

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Returns null for "no route" and for unexpected failures alike. Throws for unmet explicit
    /// model requests, temporary unavailability, blocked selections in retry mode and cancellation
    /// of the request token.
    /// </summary>
    public async Task<LlmModelSelection?> RouteAsync(
        LlmRouterOptions? options,
        LlmModelSelection? policySource,
        string functionType,
        LlmCallContext context,
        bool requiresVision,
        string? prompt,
        bool retryStalledCandidateEvidence)
    {
        // Without a scout there is nothing to ask, so the method returns before the policy store
        // is read.
        if (_modelScout == null)
            return null;

        try
        {
            // Current function evidence is required if any one of the three sources asks for it;
            // none can switch it off once another has switched it on.
            var requiresCurrentFunctionEvidence = policySource?.RequireCurrentFunctionEvidence == true
                || options?.RequireCurrentFunctionEvidence == true
                || RequiresStrictCurrentFunctionEvidence(functionType);
            // The combined floor, measured-score flag and tier are copied unchanged into the
            // returned selection, so the next routing pass starts from at least the same
            // requirements.
            var requestedMinimumCapabilityScore = StrongerCapabilityFloor(
                policySource?.MinimumCapabilityScore,
                options?.MinimumCapabilityScore);
            var requestedMeasuredCapabilityScore = policySource?.RequireMeasuredCapabilityScore == true
                || options?.RequireMeasuredCapabilityScore == true;
            var requestedRequiredTier = StrongerRequiredTier(policySource?.RequiredTier, options?.RequiredTier);
            var blockWeakerPolicyFallback = policySource?.BlockWeakerPolicyFallback == true
                || options?.BlockWeakerPolicyFallback == true;

            // With no store, the request falls back to Automatic connection preference, no quota
            // threshold and scout default weights.
            RoutingPolicy? routingPolicy = _routingPolicyStore == null
                ? null
                : await _routingPolicyStore!
                    .GetAsync(options?.RequestCancellationToken ?? CancellationToken.None)
                    .ConfigureAwait(false);

            // An explicit tier from either source wins. Only when both are null is the tier
            // derived from urgency and interactivity, with manual or premium signals always false.
            var modelScoutTier = requestedRequiredTier
                ?? ModelScoutTierPolicy.DeriveTier(
                    context.Urgency,
                    context.Interactivity,
                    hasManualOrPremiumSignals: false);
            // Provider is set only when an override provider is given without an override model.
            // For example, provider "x" with a blank model resolves "x" to its registered name,
            // while "x" with a model leaves Provider null. Custom weights are passed only when the
            // policy enables them, and audit persistence is always off here.
            var recommendationRequest = new ModelScoutRecommendationRequest
            {
                ModelRequest = options?.ModelRequest?.Snapshot(),
                PreferredModelConnection = routingPolicy?.PreferredModelConnection
                    ?? ModelScoutConnectionPreference.Automatic,
                FunctionType = functionType,
                Provider = !string.IsNullOrWhiteSpace(options?.OverrideProvider)
                    && string.IsNullOrWhiteSpace(options.OverrideModel)
                    ? ResolveRegisteredProviderName(options.OverrideProvider)
                    : null,
                Tier = modelScoutTier,
                Interactivity = context.Interactivity,
                Workload = context.Workload,
                Demand = options?.TaskDemand,
                SubscriptionQuotaThreshold = routingPolicy?.SubscriptionQuotaThreshold,
                PrivacyClass = context.PrivacyClass,
                RequiresVision = requiresVision,
                RequiresToolUse = options?.RequiresToolUse ?? false,
                RequiresStructuredOutput = options?.RequiresStructuredOutput ?? false,
                StructuredOutputRepairAvailable = options?.AllowTextJsonContractRepair ?? false,
                MinimumContextTokens = options?.MinimumContextTokens,
                EstimatedInputTokens = EstimatePromptTokens(prompt),
                EstimatedOutputTokens = ResolveEstimatedOutputTokens(options),
                RequestedReasoningEffort = ResolveRequestedReasoningEffort(options),
                LatencyTargetMs = context.LatencyBudgetMs,
                MinimumCapabilityScore = requestedMinimumCapabilityScore,
                RequireMeasuredCapabilityScore = requestedMeasuredCapabilityScore,
                Weights = routingPolicy?.UseCustomModelScoutWeights == true
                    ? new ModelScoutScoreWeights(
                        routingPolicy.ModelScoutCapabilityWeight,
                        routingPolicy.ModelScoutSpeedWeight,
                        routingPolicy.ModelScoutCostWeight)
                    : null,
                AuditSessionId = options?.SessionId,
                AuditTurnId = options?.TurnId,
                Progress = GetModelCheckProgress(options),
                PersistAudit = false,
                RequireCurrentFunctionEvidence = requiresCurrentFunctionEvidence,
                MaintainCurrentFunctionEvidenceRecovery = true,
                MaintainServingInventory = true,
                WarmRoute = ResolveWarmRoute(functionType, options)
            };

            // The retry flag is passed through, so the scout itself knows stalled candidate
            // evidence may be retried.
            var decision = await RecommendForRoutingAsync(
                recommendationRequest,
                options?.RequestCancellationToken ?? CancellationToken.None,
                retryStalledCandidateEvidence)
                .ConfigureAwait(false);

            // In retry mode, a decision that timed out or stalled without a selection ends routing
            // here rather than going on to candidate filtering.
            if (retryStalledCandidateEvidence
                && decision is
                {
                    Selected: null,
                    Failure: ModelScoutRecommendationFailure.Timeout
                        or ModelScoutRecommendationFailure.Stalled
                })
            {
                // This throw escapes the method because the retry flag is true, and the matching
                // catch filter rethrows it instead of logging.
                if (blockWeakerPolicyFallback)
                    throw new LlmRouteSelectionBlockedException(
                        "Model Scout model check stopped making progress before a model could be selected.");

                return null;
            }

            // Every selection built below carries this correlation id, so candidates without it
            // are never used.
            if (string.IsNullOrWhiteSpace(decision.AuditCorrelationId))
            {
                _logger.LogWarning(
                    "Model Scout returned candidates for {FunctionType} without an auditable correlation receipt",
                    functionType);
                // With an explicit model request the missing receipt becomes an Unavailable error;
                // otherwise the caller just sees no route.
                return options?.ModelRequest is LlmModelRequest unauditableAtomicRequest
                    ? throw ModelScoutModelRequests.Unavailable(
                        functionType,
                        unauditableAtomicRequest,
                        decision,
                        "Model Scout did not issue an admission receipt; route recovery must complete before execution")
                    : null;
            }

            // Rejections are collected only for explicit model requests, so the Unavailable error
            // can report why each route was refused.
            var modelRequestRejections = options?.ModelRequest == null
                ? null
                : new List<ModelRouteRejection>();
            // Rate-limited fallback is allowed when evidence is required or no preferred models
            // are listed. With no ModelRequest at all, Count is null, and null "is not > 0" is
            // true, so it is allowed.
            var candidates = await GetExecutableModelScoutCandidatesAsync(
                decision,
                functionType,
                context,
                requiresVision,
                options,
                requestedMinimumCapabilityScore,
                modelScoutTier,
                requestedMeasuredCapabilityScore,
                allowRateLimitedFallback: requiresCurrentFunctionEvidence
                    || options?.ModelRequest?.PreferredModels.Count is not > 0,
                modelRequestRejections)
                .ConfigureAwait(false);

            // The route is marked degraded when the top candidate lacks current evidence for this
            // function type.
            var degradedCurrentFunctionEvidence = candidates.Count > 0
                && !HasCurrentFunctionEvidence(candidates[0].Candidate.Candidate, functionType);
            // The second pass, with rate-limited fallback off, runs only when evidence is
            // optional. Its rejections are added to the same list. Anything it finds is treated as
            // degraded whatever its evidence.
            if (candidates.Count == 0 && !requiresCurrentFunctionEvidence)
            {
                candidates = await GetExecutableModelScoutCandidatesAsync(
                    decision,
                    functionType,
                    context,
                    requiresVision,
                    options,
                    requestedMinimumCapabilityScore,
                    modelScoutTier,
                    requestedMeasuredCapabilityScore,
                    allowRateLimitedFallback: false,
                    modelRequestRejections)
                    .ConfigureAwait(false);
                degradedCurrentFunctionEvidence = candidates.Count > 0;
            }

            // For an explicit model request, no candidates is an error carrying the collected
            // rejections; for automatic routing it is a debug-logged null.
            if (candidates.Count == 0)
            {
                var providedRequest = options?.ModelRequest;
                if (providedRequest is not null)
                    throw ModelScoutModelRequests.Unavailable(
                        functionType,
                        providedRequest,
                        decision,
                        "no available, admitted connection",
                        modelRequestRejections);

                _logger.LogDebug(
                    "Model Scout found no executable route for {FunctionType}: {Reason}",
                    functionType, decision.Reason);
                return null;
            }

            // Candidate order comes from the filtering step; the method trusts it and takes the
            // head.
            var chosen = candidates[0];
            // With a single candidate, FirstOrDefault yields a default element whose Candidate is
            // null. Every fallback field below then stays null, and the evidence kind becomes
            // Unknown.
            var fallback = candidates.Skip(1).FirstOrDefault();
            // Preference materialization is allowed only for automatic routing. A degraded
            // selection drops BlockWeakerPolicyFallback and RequireCurrentFunctionEvidence, so a
            // provisional pick does not lock later passes to evidence it could not meet.
            var selected = new LlmModelSelection
            {
                Provider = chosen.Provider,
                Model = chosen.Candidate.Candidate.Model,
                ExecutionAdmissionPrompt = prompt,
                AllowPreferenceMaterialization = options?.ModelRequest is null,
                FallbackProvider = fallback.Candidate is null ? null : fallback.Provider,
                FallbackModel = fallback.Candidate?.Candidate.Model,
                IsDefault = true,
                Reason = degradedCurrentFunctionEvidence
                    ? $"Provisional Model Scout automatic selection (best available while stronger {functionType} evidence is being refreshed): {decision.Reason}"
                    : $"Model Scout automatic selection from current {functionType} evidence ({chosen.Candidate.Candidate.EvidenceSource ?? "audited proof"}).",
                Context = context,
                AuditCorrelationId = decision.AuditCorrelationId,
                SupportsToolUse = chosen.Candidate.Candidate.SupportsToolUse,
                SupportsStructuredOutput = chosen.Candidate.Candidate.SupportsStructuredOutput,
                MaxContextTokens = chosen.Candidate.Candidate.MaxContextTokens,
                CapabilityEvidenceSource = chosen.Candidate.Candidate.CapabilityEvidenceSource ?? chosen.Candidate.Candidate.EvidenceSource,
                CapabilityScore = chosen.Candidate.Candidate.CapabilityScore,
                CapabilityEvidenceKind = chosen.Candidate.Candidate.CapabilityEvidenceKind,
                ModelScoutDecisionReceipt = BuildRuntimeDecisionReceipt(decision, chosen.Candidate),
                FallbackModelScoutDecisionReceipt = fallback.Candidate is null
                    ? null
                    : BuildRuntimeDecisionReceipt(decision, fallback.Candidate),
                FallbackSupportsToolUse = fallback.Candidate?.Candidate.SupportsToolUse,
                FallbackSupportsStructuredOutput = fallback.Candidate?.Candidate.SupportsStructuredOutput,
                FallbackMaxContextTokens = fallback.Candidate?.Candidate.MaxContextTokens,
                FallbackCapabilityEvidenceSource = fallback.Candidate?.Candidate.CapabilityEvidenceSource ?? fallback.Candidate?.Candidate.EvidenceSource,
                FallbackCapabilityScore = fallback.Candidate?.Candidate.CapabilityScore,
                FallbackCapabilityEvidenceKind = fallback.Candidate?.Candidate.CapabilityEvidenceKind
                    ?? ModelScoutCapabilityEvidenceKind.Unknown,
                FallbackAuditCorrelationId = fallback.Candidate is null ? null : decision.AuditCorrelationId,
                MinimumCapabilityScore = requestedMinimumCapabilityScore,
                RequireMeasuredCapabilityScore = requestedMeasuredCapabilityScore,
                RequiredTier = requestedRequiredTier,
                BlockWeakerPolicyFallback = !degradedCurrentFunctionEvidence && blockWeakerPolicyFallback,
                RequireCurrentFunctionEvidence = !degradedCurrentFunctionEvidence && requiresCurrentFunctionEvidence,
            };

            // The fallback reuses the primary decision's correlation id, since both come from the
            // same decision.
            return selected;
        }
        catch (OperationCanceledException)
            when ((options?.RequestCancellationToken ?? CancellationToken.None).IsCancellationRequested)
        {
            // Cancellation propagates only when the request's own token fired; any other
            // cancellation reaches the general catch and becomes null.
            throw;
        }
        catch (LlmModelRequestUnavailableException)
        {
            // Unmet explicit model requests must reach the caller rather than degrade to "no
            // route".
            throw;
        }
        catch (LlmRouteTemporarilyUnavailableException)
        {
            // Temporary unavailability is passed through unchanged so the caller can tell it apart
            // from "no route".
            throw;
        }
        catch (LlmRouteSelectionBlockedException) when (retryStalledCandidateEvidence)
        {
            // Outside retry mode, a blocked selection is logged by the general catch and becomes
            // null.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the exception and turned into null, so no route is
            // inferred from a partial result.
            _logger.LogWarning(
                ex,
                "Model Scout recommendation failed for {FunctionType}; no automatic route will be inferred",
                functionType);
            return null;
        }
    }
}
