/*
 * Takes a ModelScoutRecommendationRequest and returns a decision object, not a route change;
 * IModelScoutCandidateSource takes the same request type to list candidates.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Proposal lane for choosing an acceptable automatic-routing model from
/// eligible providers, local-runtime recommendations, benchmark telemetry,
/// metadata and policy/preference evidence. Advisory only until a
/// deterministic gateway promotes a decision through its existing
/// validation and policy owners.
/// </summary>
public interface IModelScout
{
    Task<ModelScoutRecommendationDecision> RecommendAsync(
        ModelScoutRecommendationRequest request,
        CancellationToken cancellationToken = default);
}
