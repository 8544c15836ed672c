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

    /// <summary>Input kinds the model accepts, such as "text" or "image"; null when not reported.</summary>
    public IReadOnlyList<string>? InputModalities { get; init; }

    /// <summary>A catalog entry that reports only its id and, when known, its context window.</summary>
    public LlmCatalogModel(string Id, int? ContextWindowTokens = null)
        : this(Id, ContextWindowTokens, false, null, null, null)
    {
    }
}
