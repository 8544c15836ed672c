/*
 * Model Scout: loads candidates from every registered candidate source, rules out the ones that
 * cannot meet the request (availability, provider or model pin, locality, vision, tools,
 * structured output, context, capability floor, reliability, cost ceiling, evidence freshness),
 * and ranks the rest by a weighted score of capability, speed, cost and reliability. The weights
 * follow the requested tier unless the request brings its own. Capability, speed and cost are
 * scored relative to the other candidates, so the best one on each scores 1. A decision is
 * returned, never a route change. ModelScoutRanker holds the ranking, so the router can rank
 * candidates it probed itself by the same rules.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Sources are awaited one after another in enumeration order, and their candidates are
/// concatenated with duplicates kept. An exception from any source ends the recommendation.
/// </summary>
public sealed class ModelScout(IEnumerable<IModelScoutCandidateSource> sources) : IModelScout
{
    public async Task<ModelScoutRecommendationDecision> RecommendAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var candidates = new List<ModelScoutCandidate>();
        foreach (var source in sources)
            candidates.AddRange(await source.LoadCandidatesAsync(request, cancellationToken).ConfigureAwait(false));
        return ModelScoutRanker.Rank(candidates, request);
    }
}

public static class ModelScoutRanker
{
    /// <summary>
    /// Ranks candidates the router measured itself for one function. A candidate that passed a
    /// reference probe counts as available whatever its source said; the tier is Balanced.
    /// </summary>
    public static ModelScoutRecommendationDecision Rank(
        IReadOnlyList<ModelScoutCandidate> candidates,
        string functionType,
        string? workloadClass,
        bool requiresVision,
        bool referenceProbed,
        decimal? minimumCapabilityScore)
    {
        // A null or unrecognised workload class becomes Unspecified. The tier and weights stay at
        // the request's defaults, and PersistAudit is off for these internal rankings.
        var request = new ModelScoutRecommendationRequest
        {
            FunctionType = functionType,
            Workload = Enum.TryParse<LlmWorkloadKind>(workloadClass, ignoreCase: true, out var workload) ? workload : LlmWorkloadKind.Unspecified,
            RequiresVision = requiresVision,
            MinimumCapabilityScore = minimumCapabilityScore,
            PersistAudit = false
        };
        // A passed reference probe lets a candidate through even when its source marked it
        // unavailable.
        return Rank(candidates, request, referenceProbed);
    }

    public static ModelScoutRecommendationDecision Rank(IReadOnlyList<ModelScoutCandidate> candidates, ModelScoutRecommendationRequest request, bool availabilityProven = false)
    {
        var weights = request.Weights ?? WeightsFor(request.Tier);
        // The maxima are taken over every candidate, eligible or not, so the best eligible
        // candidate may score below 1 on an axis. A missing latency or cost counts as 0 here, and
        // an empty list gives 0.
        var maxCapability = candidates.Select(c => c.CapabilityScore).DefaultIfEmpty(0m).Max();
        var maxLatency = candidates.Select(c => c.EstimatedLatencyMs ?? 0m).DefaultIfEmpty(0m).Max();
        var maxCost = candidates.Select(c => c.EstimatedCostUsd ?? 0m).DefaultIfEmpty(0m).Max();
        // Eligible candidates come first, then the higher total. Provider and model names break
        // ties, so equal scores always come out in the same order.
        var ranked = candidates
            .Select(candidate =>
            {
                var reason = Ineligibility(request, candidate, availabilityProven);
                // Every candidate gets a score, including ineligible ones, so the ranked list can
                // show why a rejected model would or would not have won. A null reason means the
                // candidate is eligible.
                return new ModelScoutRankedCandidate(candidate, Score(candidate, weights, maxCapability, maxLatency, maxCost), reason is null, reason);
            })
            .OrderByDescending(item => item.IsEligible)
            .ThenByDescending(item => item.Score!.Total)
            .ThenBy(item => item.Candidate.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Candidate.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Selected is null exactly when no candidate is eligible, and the Reason below then tells
        // an empty list apart from one where everything was ruled out.
        var selected = ranked.FirstOrDefault(item => item.IsEligible);
        return new ModelScoutRecommendationDecision
        {
            Request = request,
            Selected = selected,
            Ranked = ranked,
            Reason = selected is null
                ? candidates.Count == 0 ? "No candidate models are known." : "No candidate meets the request's requirements."
                : $"{selected.Candidate.Provider}/{selected.Candidate.Model} scored highest for {request.Tier} {request.FunctionType}.",
            AuditCorrelationId = Guid.NewGuid().ToString("N")
        };
    }

    /// <summary>Capability, speed and cost weights per tier; they sum to one.</summary>
    private static ModelScoutScoreWeights WeightsFor(ModelScoutTier tier) => tier switch
    {
        ModelScoutTier.Frontier => new ModelScoutScoreWeights(0.70m, 0.15m, 0.15m),
        ModelScoutTier.Economy => new ModelScoutScoreWeights(0.25m, 0.20m, 0.55m),
        _ => new ModelScoutScoreWeights(0.45m, 0.25m, 0.30m)
    };

    private static string? Ineligibility(ModelScoutRecommendationRequest request, ModelScoutCandidate candidate, bool availabilityProven)
    {
        // The checks run in a fixed order and only the first failing one is reported. A model that
        // is both unavailable and too expensive shows only "not available".
        if (!candidate.IsAvailable && !availabilityProven) return "The model is not available.";
        if (!string.IsNullOrWhiteSpace(request.Provider) && !string.Equals(candidate.Provider, request.Provider, StringComparison.OrdinalIgnoreCase))
            return $"Only {request.Provider} was requested.";
        if (request.AllowedProviders is { Count: > 0 } allowed && !allowed.Contains(candidate.Provider, StringComparer.OrdinalIgnoreCase))
            return "The provider is not allowed for this request.";
        if (!string.IsNullOrWhiteSpace(request.ExactModel) && !string.Equals(candidate.Model, request.ExactModel, StringComparison.OrdinalIgnoreCase))
            return $"Only {request.ExactModel} was requested.";
        if (request.PrivacyClass is LlmPrivacyClass.LocalOnly && !candidate.IsLocal)
            return "The request must stay on this device.";
        if (request.RequiresVision && candidate.SupportsVision != true) return "The model cannot read images.";
        if (request.RequiresToolUse && candidate.SupportsToolUse != true) return "The model cannot call tools.";
        // Missing structured-output support is tolerated when the request says a repair step is
        // available.
        if (request.RequiresStructuredOutput && candidate.SupportsStructuredOutput != true && !request.StructuredOutputRepairAvailable)
            return "The model cannot return structured output.";
        // The growable context is preferred over the plain maximum. When both are unknown, the
        // check passes.
        if (request.MinimumContextTokens is { } minimumContext && (candidate.MaxGrowableContextTokens ?? candidate.MaxContextTokens) is { } context && context < minimumContext)
            return $"The context window of {context} tokens is below the {minimumContext} needed.";
        if (request.MinimumCapabilityScore is { } floor && candidate.CapabilityScore < floor)
            return $"Capability {candidate.CapabilityScore} is below the required {floor}.";
        if (request.RequireMeasuredCapabilityScore && candidate.CapabilityEvidenceKind is not (ModelScoutCapabilityEvidenceKind.MeasuredGeneralBenchmark or ModelScoutCapabilityEvidenceKind.MeasuredFunctionBenchmark or ModelScoutCapabilityEvidenceKind.OperatorClearance))
            return "The capability score is not measured.";
        // An unknown reliability passes this floor, and an unknown cost passes the ceiling below.
        if (candidate.ReliabilityScore is { } reliability && reliability < request.MinimumReliabilityScore)
            return $"Reliability {reliability} is below {request.MinimumReliabilityScore}.";
        if (request.MaximumEstimatedCostUsd is { } ceiling && candidate.EstimatedCostUsd is { } cost && cost > ceiling)
            return $"The estimated cost {cost} USD is above the {ceiling} USD limit.";
        if (request.RequireCurrentFunctionEvidence && !candidate.IsEvidenceCurrent)
            return "The capability evidence is out of date.";
        return null;
    }

    private static ModelScoutScoreBreakdown Score(ModelScoutCandidate candidate, ModelScoutScoreWeights weights, decimal maxCapability, decimal maxLatency, decimal maxCost)
    {
        // Capability is scaled against the highest capability seen, so 0.6 against a maximum of
        // 0.8 gives 0.75.
        var capability = maxCapability > 0 ? candidate.CapabilityScore / maxCapability : 0m;
        // Unknown latency or cost scores in the middle rather than best or worst.
        var speed = candidate.EstimatedLatencyMs is { } latency && maxLatency > 0 ? 1m - latency / maxLatency : 0.5m;
        // Cost works like speed. A cost of 0.02 against a maximum of 0.08 gives 0.75, and a known
        // cost of 0 when every cost is 0 gives 1 rather than 0.5.
        var cheapness = candidate.EstimatedCostUsd is { } cost && maxCost > 0 ? 1m - cost / maxCost : candidate.EstimatedCostUsd is 0m ? 1m : 0.5m;
        var reliability = candidate.ReliabilityScore ?? 0.5m;
        // Confidence is reported in the breakdown but does not enter the total.
        var confidence = candidate.CapabilityEvidenceKind switch
        {
            ModelScoutCapabilityEvidenceKind.MeasuredFunctionBenchmark or ModelScoutCapabilityEvidenceKind.OperatorClearance => 1m,
            ModelScoutCapabilityEvidenceKind.MeasuredGeneralBenchmark => 0.8m,
            ModelScoutCapabilityEvidenceKind.CatalogPrior => 0.5m,
            _ => 0.3m
        };
        // Reliability scales the weighted sum from half weight (reliability 0) up to full weight
        // (reliability 1). With weights 0.45/0.25/0.30, capability 1, speed 0.5 and cheapness
        // 0.75, the sum is 0.8, and a reliability of 0.9 multiplies it by 0.95 for a total of
        // 0.76.
        var total = (weights.Capability * capability + weights.Speed * speed + weights.Cost * cheapness) * (0.5m + reliability / 2m);
        return new ModelScoutScoreBreakdown(capability, speed, cheapness, reliability, confidence, decimal.Round(total, 6), weights, candidate.RoutingPrior);
    }
}
