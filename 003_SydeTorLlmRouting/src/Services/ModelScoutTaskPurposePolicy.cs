/*
 * Resolves a request's task purpose from fixed rules over its weights, demand and function type,
 * then turns a candidate's quality prior into a 0 or 1 ordering key for that purpose.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Deterministic task-purpose policy for ModelScout recommendations.</summary>
public static class ModelScoutTaskPurposePolicy
{
    /// <summary>Policy version included in recommendation decisions and bundle metadata.</summary>
    public const string Version = "task-purpose-v1";

    /// <summary>Resolves the task purpose without using an LLM or instance-local routing metrics.</summary>
    public static LlmTaskPurpose Resolve(ModelScoutRecommendationRequest request)
    {
        // Any custom weights override every other signal, including an explicit demand purpose.
        if (request.Weights is not null)
            return LlmTaskPurpose.Generation;
        // An explicit purpose wins only if its enum value ranks above Generation; Generation or
        // lower falls through to the checks below.
        if (request.Demand?.Purpose is { } explicitPurpose and > LlmTaskPurpose.Generation)
            return explicitPurpose;
        if (request.Demand?.Complexity is > LlmTaskComplexity.Low)
            return LlmTaskPurpose.Generation;
        // Only the exact, case-sensitive "summarization" maps to FastText.
        return request.FunctionType == "summarization" ? LlmTaskPurpose.FastText : LlmTaskPurpose.Generation;
    }

    /// <summary>Structured quality ordering.</summary>
    public static int QualityOrder(LlmTaskPurpose purpose, ModelScoutCandidate candidate)
    {
        // A candidate with no routing prior is scored as Unknown quality.
        var quality = candidate.RoutingPrior?.Quality ?? ModelScoutRelativeQualityPrior.Unknown;
        // For HardReasoning, High or better scores 0 and lower scores 1; Structured scores 0 only
        // for VeryHigh; every other purpose scores all candidates 0.
        return purpose switch
        {
            LlmTaskPurpose.HardReasoning => quality < ModelScoutRelativeQualityPrior.High ? 1 : 0,
            LlmTaskPurpose.Structured => quality != ModelScoutRelativeQualityPrior.VeryHigh ? 1 : 0,
            _ => 0
        };
    }
}
