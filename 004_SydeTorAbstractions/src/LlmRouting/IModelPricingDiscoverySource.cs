namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Enumeration seam for seeding the model pricing store. It enumerates
/// models live from every enabled cloud provider so a fresh install with a
/// working API key but no prior pricing rows still discovers every model
/// the provider advertises.
/// </summary>
public interface IModelPricingDiscoverySource
{
    /// <summary>
    /// Enumerate every (provider, model, deployment, contextWindow, vision,
    /// embedding) tuple from every enabled cloud-kind provider, using the
    /// supplied API key for each.
    ///
    /// Local providers (Ollama, LmStudio, LlamaCpp), disabled providers, and
    /// providers with no API key are skipped. Per-provider errors are
    /// swallowed — one provider being down doesn't block the others.
    ///
    /// Returns an empty list when no providers have keys yet (cold start).
    /// </summary>
    Task<IReadOnlyList<DiscoveredProviderModel>> ListEnabledCloudModelsAsync(
        CancellationToken ct = default);
}
