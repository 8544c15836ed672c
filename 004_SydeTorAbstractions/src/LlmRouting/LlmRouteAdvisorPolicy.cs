/*
 * Builds a route recommendation from an advisor. When the context asks for constraints only and
 * the advisor can supply bare constraints, those constraints become a recommendation that names no
 * provider or model and persists no preference, so it limits routing without picking a route. In
 * every other case the advisor's own full recommendation is returned.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Abstractions.LlmRouting;

public sealed record LlmRouteConstraints
{
    public decimal? MinimumCapabilityScore { get; init; }
    public ModelScoutTier? RequiredTier { get; init; }
    public bool RequireMeasuredCapabilityScore { get; init; }
    public bool RequireCurrentFunctionEvidence { get; init; }
    public bool BlockWeakerPolicyFallback { get; init; }
    public string? Reason { get; init; }

    public LlmRouteAdvisorRecommendation ToRecommendation()
        => new()
        {
            Provider = string.Empty,
            Model = string.Empty,
            PersistPreference = false,
            MinimumCapabilityScore = MinimumCapabilityScore,
            RequiredTier = RequiredTier,
            RequireMeasuredCapabilityScore = RequireMeasuredCapabilityScore,
            RequireCurrentFunctionEvidence = RequireCurrentFunctionEvidence,
            BlockWeakerPolicyFallback = BlockWeakerPolicyFallback,
            Reason = Reason
        };
}

public static class LlmRouteAdvisorPolicy
{
    public static async Task<LlmRouteAdvisorRecommendation?> EvaluateAsync(
        ILlmRouteAdvisor advisor,
        LlmRouteAdvisorContext context,
        CancellationToken ct)
    {
        // If ConstraintsOnly is set but the advisor does not implement ILlmRouteConstraintSource,
        // control falls through to the full recommendation instead.
        if (context.ConstraintsOnly && advisor is ILlmRouteConstraintSource constraintSource)
        {
            var constraints = await constraintSource.GetConstraintsAsync(context, ct).ConfigureAwait(false);
            // A null constraints result yields a null recommendation, not an empty one.
            return constraints?.ToRecommendation();
        }

        return await advisor.GetRecommendationAsync(context, ct).ConfigureAwait(false);
    }
}
