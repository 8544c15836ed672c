/*
 * Builds the list of models Model Scout can choose from by walking every provider's stored
 * settings and keeping at most one candidate per provider. A provider is kept only if it passes
 * the request's filters, is registered, and is usable: local, or a cloud provider with an API key.
 * Each candidate carries the model's prices, converted from per-million to per-thousand tokens,
 * and whether it is available, local and vision-capable.
 */
using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services.Llm;

/// <summary>
/// The models Model Scout may pick from in this app: the default model of every enabled provider the
/// user set up (a cloud provider with a key, or a local server), as far as a provider is registered
/// for it.
/// </summary>
public sealed class VibesModelScoutCandidateSource : IModelScoutCandidateSource
{
    private readonly ILlmSettingsProvider _settings;
    private readonly ILlmProviderRegistry _registry;
    private readonly ILlmCostService _costs;

    public VibesModelScoutCandidateSource(ILlmSettingsProvider settings, ILlmProviderRegistry registry, ILlmCostService costs)
    {
        _settings = settings;
        _registry = registry;
        _costs = costs;
    }

    public async Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(
        ModelScoutRecommendationRequest request,
        CancellationToken cancellationToken = default)
    {
        var candidates = new List<ModelScoutCandidate>();
        foreach (var settings in await _settings.GetAllProviderSettingsAsync().ConfigureAwait(false))
        {
            var name = settings.ProviderName;
            // An empty Provider sets no single-provider restriction; otherwise only the provider
            // of that name, compared ignoring case, is kept.
            if (request.Provider is { Length: > 0 } only && !string.Equals(only, name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (request.AllowedProviders is { } allowed && !allowed.Contains(name, StringComparer.OrdinalIgnoreCase))
                continue;
            if (_registry.GetProvider(name) is not { } provider)
                continue;
            if (!settings.IsLocalProvider && string.IsNullOrWhiteSpace(settings.ApiKey))
                continue;

            // An ExactModel in the request is used for every provider that passes, in place of
            // each provider's own default model; with neither, the provider is skipped.
            var model = request.ExactModel ?? settings.DefaultModel;
            if (string.IsNullOrWhiteSpace(model))
                continue;
            // A model with no listed price gets zero cost. Dividing by 1000 turns a per-million
            // price into a per-thousand one, e.g. 0.25 becomes 0.00025.
            var (input, output) = _costs.GetModelCost($"{name}/{model}");
            candidates.Add(new ModelScoutCandidate
            {
                Provider = name,
                Model = model,
                IsAvailable = !settings.DisabledByHealthCheck,
                IsLocal = settings.IsLocalProvider,
                SupportsVision = provider.SupportsVision(model),
                InputCostPer1K = input / 1000m,
                OutputCostPer1K = output / 1000m,
            });
        }
        return candidates;
    }
}
