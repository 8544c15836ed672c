namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Generic progress phases for reading model availability and capabilities.
/// Inspectors keep their existing categorical indexes to preserve callers.
/// </summary>
public enum ModelScoutProgress
{
    CheckingModelAvailability,
    ReadingModelEvidence,
    CheckingModelQualifications,
    RankingModels,
    RetryingModelCheck,
    Finished
}
