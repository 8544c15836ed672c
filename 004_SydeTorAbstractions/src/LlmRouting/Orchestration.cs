namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Nullable price, context and moderation fields mean the catalog did not report that value, not
/// zero.
/// </summary>
public sealed record LlmCatalogModel(
    string Id,
    int? ContextTokens,
    bool SupportsTools,
    decimal? InputPricePerMillionUsd,
    decimal? OutputPricePerMillionUsd,
    bool? EndpointModerated)
{
    public IReadOnlyList<string> ReasoningEfforts { get; init; }
}
