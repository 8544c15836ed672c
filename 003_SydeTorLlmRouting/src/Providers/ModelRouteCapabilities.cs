using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// What a route declares about itself when its provider reports no catalog: the reasoning efforts
/// the provider pack lists for the model.
/// </summary>
public static class ModelRouteCapabilities
{
    /// <summary>
    /// The efforts of the pack entry keyed by the model id (any effort suffix removed), else of the
    /// first key that prefixes it, else the subscription CLI's efforts; empty when the provider has
    /// no pack or the pack lists none.
    /// </summary>
    public static IReadOnlyList<string> ReasoningEfforts(string provider, string model)
    {
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(model)
            || !ProviderPackCatalog.TryGet(provider, out var pack))
        {
            return [];
        }

        var baseModel = ModelReasoningSelection.Split(model).Model;
        if (pack.ModelReasoningEfforts.TryGetValue(baseModel, out var direct) && direct.Count > 0)
            return direct;

        foreach (var (prefix, efforts) in pack.ModelReasoningEfforts)
        {
            if (efforts.Count > 0 && baseModel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return efforts;
        }

        return pack.SubscriptionCli?.ReasoningEfforts is { Count: > 0 } cli ? cli : [];
    }
}
