/*
 * Shares its request type with IModelScout.RecommendAsync; an empty list is a normal answer, so
 * consumers must handle zero candidates.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Single enumeration owner for dynamic Model Scout candidates. If no
/// governed dynamic route is authoritatively proven, the result is empty
/// rather than a relabelled static catalog route.
/// </summary>
public interface IModelScoutCandidateSource
{
    Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(
        ModelScoutRecommendationRequest request,
        CancellationToken cancellationToken = default);
}
