using SydeTor.Abstractions.LlmRouting;
namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Resolves the task purpose of a recommendation request and the quality
/// ordering of candidates for that purpose.
/// </summary>
public static class ModelScoutTaskPurposePolicy
{
    public const string Version = "task-purpose-v1";

    public static LlmTaskPurpose Resolve(ModelScoutRecommendationRequest request)
    {
        // A versioned weight policy is itself task intent.
        if (request.Weights is not null) return LlmTaskPurpose.Default;
        // An explicit non-Default demand purpose overrides both complexity and function type.
        if (request.Demand?.Purpose is { } purpose and not LlmTaskPurpose.Default)
            return request.Demand.Purpose;
        // Any complexity above Trivial keeps Default. Only trivial or absent complexity lets a
        // "summarization" function type, matched case-sensitively, select Reasoning.
        if (request.Demand?.Complexity is > LlmTaskComplexity.Trivial)
            return LlmTaskPurpose.Default;
        return request.FunctionType == "summarization"
            ? LlmTaskPurpose.Reasoning
            : LlmTaskPurpose.Default;
    }

    /// <summary>
    /// Returns 1 when the candidate's quality prior falls short of what the
    /// purpose demands, otherwise 0.
    /// </summary>
    public static int QualityOrder(
        LlmTaskPurpose purpose,
        ModelScoutCandidate candidate)
    {
        // A missing routing prior is treated as the enum's default quality value.
        var quality = candidate.RoutingPrior?.Quality ?? default;
        return purpose switch
        {
            LlmTaskPurpose.AgenticOperation => quality < ModelScoutRelativeQualityPrior.Standard ? 1 : 0,
            LlmTaskPurpose.CriticalReview => quality is not ModelScoutRelativeQualityPrior.Frontier ? 1 : 0,
            _ => 0
        };
    }
}
