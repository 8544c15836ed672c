using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// Prices of the cloud models the app offers (US dollars per million tokens, as their providers
/// list them). Keys are "provider/model"; models not listed, such as local ones, cost nothing.
/// </summary>
public sealed class VibesLlmCostService : ILlmCostService
{
    private static readonly Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)> Prices =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["OpenAI/gpt-5-mini"] = (0.25m, 2.00m),
            ["OpenAI/gpt-5"] = (1.25m, 10.00m),
            ["Claude/claude-haiku-4-5-20251001"] = (1.00m, 5.00m),
            ["Claude/claude-sonnet-4-5"] = (3.00m, 15.00m),
            ["Gemini/gemini-2.5-flash"] = (0.30m, 2.50m),
            ["Gemini/gemini-2.5-pro"] = (1.25m, 10.00m),
        };

    // Cache writes and reads are billed against the input price.
    private const decimal CacheWriteFactor = 1.25m;
    private const decimal CacheReadFactor = 0.1m;

    public Task<Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)>> GetCostsAsync()
        => Task.FromResult(new Dictionary<string, (decimal, decimal)>(Prices, StringComparer.OrdinalIgnoreCase));

    /// <summary>The prices are fixed, so a refresh returns them as they are.</summary>
    public Task<Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)>> RefreshAllCostsAsync() => GetCostsAsync();

    public (decimal InputCostPer1M, decimal OutputCostPer1M) GetModelCost(string modelKey)
        => Prices.TryGetValue(modelKey, out var price) ? price : (0m, 0m);

    public decimal CalculateCost(string modelKey, int inputTokens, int outputTokens)
        => CalculateCost(modelKey, inputTokens, 0, 0, outputTokens);

    public decimal CalculateCost(string modelKey, int freshInputTokens, int cacheReadTokens, int cacheCreationTokens, int outputTokens)
    {
        var (input, output) = GetModelCost(modelKey);
        return (freshInputTokens * input
            + cacheReadTokens * input * CacheReadFactor
            + cacheCreationTokens * input * CacheWriteFactor
            + outputTokens * output) / 1_000_000m;
    }

    /// <summary>The app prices no embedding models.</summary>
    public decimal CalculateEmbeddingCost(string modelKey, int tokens) => 0m;

    public Task ReloadCostsAsync() => Task.CompletedTask;
}
