/*
 * Plain immutable records carrying pricing figures, compared by value.
 */
namespace SydeTor.LlmRouting.ProviderPacks;

/// <summary>
/// Holds no logic; any tier choice or cost arithmetic happens elsewhere.
/// </summary>
public sealed record ProviderContextPriceTier(
    int MinInputTokens,
    decimal InputCostPer1K,
    decimal OutputCostPer1K);

/// <summary>
/// Hours and multipliers are stored as given, without range checks.
/// </summary>
public sealed record ProviderOffPeakPricing(
    int StartHourUtc,
    int EndHourUtc,
    decimal InputMultiplier,
    decimal OutputMultiplier);
