/*
 * Contract for asynchronously fetching model pricing entries, returned as dictionaries keyed by
 * string, either all at once or per provider.
 */
using System.Text.Json;

namespace SydeTor.LlmRouting.Pricing;

public interface IModelPricingFetcher
{
    Task<Dictionary<string, ModelPricingEntry>> FetchAllPricingAsync(CancellationToken ct = default);
    Task<Dictionary<string, ModelPricingEntry>> FetchProviderPricingAsync(string providerName, CancellationToken ct = default);
}
