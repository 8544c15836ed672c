/*
 * Declares pricing fetchers that return model pricing entries keyed by string, either for all
 * providers or for one named provider.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Pricing;
public interface IModelPricingFetcher { Task<Dictionary<string, ModelPricingEntry>> FetchAllPricingAsync(CancellationToken ct = default); Task<Dictionary<string, ModelPricingEntry>> FetchProviderPricingAsync(string providerName, CancellationToken ct = default); }
