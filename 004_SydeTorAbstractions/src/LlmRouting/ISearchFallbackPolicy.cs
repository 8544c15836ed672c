namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Decides whether search may fall back from the vector index to the
/// lexical fallback. The health check is the caller's responsibility so
/// it can be reused across multiple consumers without redundant network
/// round-trips.
/// </summary>
public interface ISearchFallbackPolicy
{
    /// <summary>
    /// Decide for a specific collection.
    /// </summary>
    Task<SearchFallbackDecision> DecideAsync(string collection, CancellationToken ct = default);

    /// <summary>
    /// Decide without a collection name — the caller already chose based on intent.
    /// </summary>
    Task<SearchFallbackDecision> DecideAsync(CancellationToken ct = default);
}
