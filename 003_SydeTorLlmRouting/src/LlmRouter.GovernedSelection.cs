/*
 * Chooses a model for one request in a fixed order. It loads the routing policy and budget
 * pressure, builds a constraints-only context for the routing governor, and records the governor's
 * decision in the shared selection trace. The governor's recommendations are then folded into the
 * router options, and each one can only tighten them. The tightened options go to the Model Scout
 * for a default selection, and an empty result becomes an exception when any requirement blocked
 * weaker fallback.
 */
using SydeTor.Abstractions.LlmRouting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Returns null when the Scout finds no route and no requirement blocks weaker fallback. The
    /// trace is appended to, so the caller should pass this request's own trace.
    /// </summary>
    private async Task<LlmModelSelection?> ResolveModelSelectionAsync(
        string functionType,
        LlmCallContext context,
        LlmFunctionPreference? preference,
        string prompt,
        LlmRouterOptions? options,
        bool requiresVision,
        RoutingSelectionTrace trace)
    {
        // Without a store the built-in default policy applies, so routing still works when
        // unconfigured.
        var policy = _routingPolicyStore is null
            ? RoutingPolicy.Default
            : await _routingPolicyStore.GetAsync().ConfigureAwait(false);
        // Without a pressure source the request is treated as unconstrained by budget.
        var budgetPressure = _budgetPressureSource is null
            ? BudgetPressureSnapshot.Unconstrained
            : await SafeReadBudgetPressureAsync().ConfigureAwait(false);
        // ConstraintsOnly asks the governor for requirements rather than a final model. The
        // requirement flags below are true only when explicitly set on options, so null options
        // mean nothing is required.
        var governorContext = new LlmRouteAdvisorContext
        {
            ConstraintsOnly = true,
            FunctionType = functionType,
            CallContext = context,
            CurrentPreference = preference,
            PromptText = prompt,
            UserRequestText = options?.RoutingUserText,
            AvailableToolIds = options?.RoutingAvailableToolIds ?? Array.Empty<string>(),
            CompletedToolIds = options?.RoutingCompletedToolIds ?? Array.Empty<string>(),
            TurnId = options?.TurnId,
            SessionId = options?.SessionId,
            TaskDemand = options?.TaskDemand,
            RequiresVision = requiresVision,
            RequiresToolUse = options?.RequiresToolUse == true,
            RequiresStructuredOutput = options?.RequiresStructuredOutput == true,
            StructuredOutputRepairAvailable = options?.AllowTextJsonContractRepair == true,
            MinimumContextTokens = options?.MinimumContextTokens,
            PromptTokenEstimate = EstimatePromptTokens(prompt),
            EstimatedOutputTokens = ResolveEstimatedOutputTokens(options),
            SystemActivity = _systemActivity?.Current() ?? SystemActivitySnapshot.Active(),
            Policy = policy,
            BudgetPressure = budgetPressure
        };
        var governorDecision = await GetRoutingGovernorDecisionAsync(
                governorContext,
                options?.RequestCancellationToken ?? CancellationToken.None)
            .ConfigureAwait(false);
        // Only the first 16 evaluations are kept and the policy is normalized before being stored,
        // which bounds the size of each trace entry.
        trace.GovernorCalls.Add(
            new RoutingGovernorTrace(
                false,
                governorDecision.AdvisorName,
                governorDecision.PolicyKind,
                governorDecision.Priority,
                RoutingPolicy.NormalizeUntrusted(policy),
                budgetPressure,
                governorDecision.Evaluations.Take(16).ToList(),
                CaptureGovernorCandidates(governorDecision)));
        // Requirements are written onto stableRouterOptions, and these, not options, reach the
        // Scout.
        var stableRouterOptions = CloneRouterOptions(options);
        var requirements = governorDecision.Candidates
            .Select(static candidate => candidate.Recommendation)
            .ToList();
        // A decision with no candidates still contributes its single top-level recommendation, if
        // it has one.
        if (requirements.Count == 0 && governorDecision.Recommendation is not null)
            requirements.Add(governorDecision.Recommendation);
        foreach (var requirement in requirements)
        {
            // Scores only rise: with none set and requirements of 0.7 then 0.5, the result is
            // Max(0, 0.7) = 0.7, and then Max(0.7, 0.5) stays 0.7.
            if (requirement.MinimumCapabilityScore is { } minimumScore)
                stableRouterOptions.MinimumCapabilityScore = Math.Max(
                    stableRouterOptions.MinimumCapabilityScore ?? 0m,
                    minimumScore);
            // Tiers likewise only move up in enum order, so a lower tier never replaces a higher
            // one already set.
            if (requirement.RequiredTier is { } requiredTier
                && (stableRouterOptions.RequiredTier is null
                    || requiredTier > stableRouterOptions.RequiredTier.Value))
                stableRouterOptions.RequiredTier = requiredTier;
            // These flags are OR-ed, so one requirement setting them is enough and no requirement
            // can clear them.
            stableRouterOptions.RequireMeasuredCapabilityScore |= requirement.RequireMeasuredCapabilityScore;
            stableRouterOptions.RequireCurrentFunctionEvidence |= requirement.RequireCurrentFunctionEvidence;
            stableRouterOptions.BlockWeakerPolicyFallback |= requirement.BlockWeakerPolicyFallback;
            requiresVision |= requirement.RequiresVision;
        }
        // A frontier floor also marks the task demand as complex, tagged with a signal naming that
        // floor.
        if (stableRouterOptions.RequiredTier == ModelScoutTier.Frontier)
        {
            stableRouterOptions.TaskDemand = LlmTaskDemand.Merge(
                stableRouterOptions.TaskDemand,
                new LlmTaskDemand
                {
                    Complexity = LlmTaskComplexity.Complex,
                    Signals = ["frontier-safety-floor"]
                });
        }

        var selection = await TryGetModelScoutDefaultAsync(
                functionType,
                prompt,
                context,
                requiresVision,
                stableRouterOptions,
                excludedModelIds: null,
                // An interactive conversation must feel conversational. Invite the Scout
                // to demonstrate an unmeasured instruct model with a bounded chat probe
                // ONLY when no signed explicit request or route override already fixes the
                // model — otherwise the honouring path would bypass that very override
                // while the Scout spends a doomed demonstration on a model that path forbids.
                bootstrapUnmeasuredModels: context.Interactivity == LlmInteractivity.Conversation
                    && stableRouterOptions.ModelRequest is null
                    && string.IsNullOrWhiteSpace(stableRouterOptions.OverrideProvider)
                    && string.IsNullOrWhiteSpace(stableRouterOptions.OverrideModel))
            .ConfigureAwait(false);
        // With weaker fallback blocked, an empty result becomes a refusal rather than a null for
        // the caller to handle.
        if (selection is null && stableRouterOptions.BlockWeakerPolicyFallback)
        {
            throw new LlmRouteSelectionBlockedException(
                $"Model Scout found no route satisfying the policy safety floor for {functionType}.");
        }

        // Candidate requirements persist only when the exact signed model is promoted from
        // the absolute ledger. Interlocutor/advisory requirements are request facts, not a
        // release decision that every supporting candidate has earned.
        if (selection is not null
            && requirements.Any(requirement => !requirement.PersistPreference
                && !requirement.AllowSuccessfulBootstrapMaterialization))
        {
            // One requirement that neither persists its preference nor allows bootstrap
            // materialization is enough to stop this selection being materialized as a preference.
            selection.AllowPreferenceMaterialization = false;
        }

        return selection;
    }
}
