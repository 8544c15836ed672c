/*
 * The router's set of providers, keyed by provider name without regard to case. The providers the
 * routing registration names are handed in at construction; more can be added or removed at run
 * time, for example when the user configures a model source.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public sealed class LlmProviderRegistry : ILlmProviderRegistry
{
    private readonly ConcurrentDictionary<string, ILlmProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

    public LlmProviderRegistry(IEnumerable<ILlmProvider> providers)
    {
        foreach (var provider in providers)
            RegisterProvider(provider);
    }

    /// <summary>A provider registered under a name already present replaces the earlier one.</summary>
    public void RegisterProvider(ILlmProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        _providers[provider.ProviderName] = provider;
    }

    public bool UnregisterProvider(string providerName) => _providers.TryRemove(providerName, out _);

    public ILlmProvider? GetProvider(string providerName)
        => string.IsNullOrWhiteSpace(providerName) ? null : _providers.GetValueOrDefault(providerName.Trim());

    public IEnumerable<ILlmProvider> GetAllProviders() => _providers.Values.ToArray();

    public bool HasProvider(string providerName) => GetProvider(providerName) is not null;

    public IEnumerable<ILlmProvider> GetEmbeddingCapableProviders() => _providers.Values.Where(p => p.SupportsEmbeddings).ToArray();
}
