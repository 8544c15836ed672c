namespace SydeTor.HarnessLearning;

/// <summary>
/// One learning run's result. StopReason is null only for a run that measured every strategy;
/// RecommendedRevisionId names the strategy it found best.
/// </summary>
public sealed record HarnessExperimentReport(
    HarnessExperimentScope Scope,
    string? RecommendedRevisionId,
    IReadOnlyDictionary<string, double> Scores,
    long? Tokens,
    string? StopReason,
    DateTimeOffset CompletedAt);
