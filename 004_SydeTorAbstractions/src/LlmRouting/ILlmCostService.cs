namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Service for managing LLM token costs and pricing
/// </summary>
public interface ILlmCostService
{
    /// <summary>
    /// Get current cost information for all models
    /// </summary>
    Task<Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)>> GetCostsAsync();
    
    /// <summary>
    /// Refresh cost data from remote sources
    /// </summary>
    Task<Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)>> RefreshAllCostsAsync();
    
    /// <summary>
    /// Get cost for a specific model
    /// </summary>
    (decimal InputCostPer1M, decimal OutputCostPer1M) GetModelCost(string modelKey);
    
    /// <summary>
    /// Calculate cost for a token count
    /// </summary>
    decimal CalculateCost(string modelKey, int inputTokens, int outputTokens);

    /// <summary>
    /// Calculate cost with prompt-cache-aware pricing. Cache writes
    /// (creation) and cache reads are billed at different per-M-token rates
    /// than fresh input — typically 1.25x input for cache writes and 0.1x
    /// input for cache reads — so the cost-stats path passes them through
    /// as a distinct dimension instead of collapsing them into one opaque
    /// "PromptTokens" number. Callers that don't have a cache breakdown
    /// should use the existing 3-arg overload; passing zero for both cache
    /// counts yields the same cost as that overload for any model that
    /// never cache-engages.
    /// </summary>
    /// <param name="modelKey">provider_* or provider_*_model</param>
    /// <param name="freshInputTokens">Non-cached portion of prompt tokens</param>
    /// <param name="cacheReadTokens">Tokens served from cache (cost relief)</param>
    /// <param name="cacheCreationTokens">Tokens written into cache (premium)</param>
    /// <param name="outputTokens">Output tokens generated</param>
    decimal CalculateCost(string modelKey,
        int freshInputTokens,
        int cacheReadTokens,
        int cacheCreationTokens,
        int outputTokens);

    /// <summary>
    /// Calculate cost for an embedding call (tokens only).
    /// </summary>
    decimal CalculateEmbeddingCost(string modelKey, int tokens);
    
    /// <summary>
    /// Reload costs from cache or remote
    /// </summary>
    Task ReloadCostsAsync();
}
