namespace SydeTor.LlmRouting.Pricing;

/// <summary>A fetched per-million-token price of one model, as IModelPricingFetcher returns it.</summary>
public sealed record ModelPricingEntry(decimal InputPricePerMillionUsd, decimal OutputPricePerMillionUsd);
