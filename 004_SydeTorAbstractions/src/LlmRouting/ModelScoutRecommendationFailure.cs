namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// User-presentable outcome class for when all checks finish without
/// a strong recommendation. No provider, model, path, or raw detail.
/// </summary>
public enum ModelScoutRecommendationFailure
{
    None,

    /// <summary>
    /// No valid categorical evidence, repair, retry, or inference ran
    /// and no qualification can be trusted anyway.
    /// </summary>
    CandidateEvidenceStalled,

    /// <summary>Between-attempt repair/retry was deliberately interrupted.</summary>
    CandidateEvidenceStalledCanRetry
}
