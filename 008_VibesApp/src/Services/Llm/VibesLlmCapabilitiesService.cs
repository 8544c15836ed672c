using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// Model capabilities as the registered providers report them: a model sees images when its
/// provider says so.
/// </summary>
public sealed class VibesLlmCapabilitiesService : ILlmCapabilitiesService
{
    private readonly ILlmProviderRegistry _registry;

    public VibesLlmCapabilitiesService(ILlmProviderRegistry registry)
    {
        _registry = registry;
    }

    public bool SupportsVision(string provider, string model)
        => _registry.GetProvider(provider)?.SupportsVision(model) ?? false;

    public IEnumerable<string> GetVisionCapableModels(string provider)
    {
        var p = _registry.GetProvider(provider);
        if (p is null)
            return [];
        try
        {
            return p.GetAvailableModelsAsync().GetAwaiter().GetResult().Where(p.SupportsVision).ToList();
        }
        catch
        {
            // An unreachable provider lists no models.
            return [];
        }
    }

    public IEnumerable<string> GetVisionCapableProviders()
        => _registry.GetAllProviders().Where(p => GetVisionCapableModels(p.ProviderName).Any()).Select(p => p.ProviderName).ToList();

    /// <summary>Capabilities are read from the providers on every call, so there is nothing to refresh.</summary>
    public Task RefreshCapabilitiesAsync() => Task.CompletedTask;

    public LlmModelCapability GetModelCapability(string provider, string model)
        => new(provider, model, SupportsVision(provider, model));
}
