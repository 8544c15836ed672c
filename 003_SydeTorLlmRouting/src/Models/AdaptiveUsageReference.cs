namespace SydeTor.LlmRouting.Models;

/// <summary>
/// One physical model call counted against adaptive work. Counts and cost are null when the
/// call's measurement was incomplete.
/// </summary>
public sealed record AdaptiveUsageReference(
    string Reference,
    string Provider,
    string Model,
    long? InputTokens,
    long? OutputTokens,
    decimal? EstimatedCost,
    double? ResponseTimeMs,
    bool WasSuccessful);
