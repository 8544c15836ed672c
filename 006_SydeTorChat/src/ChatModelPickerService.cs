/*
 * Builds the chat model picker on the LLM router, the provider registry and the settings store,
 * sharing no state between calls. Resolving a choice asks the router for a route and then asks the
 * registry whether that model can read images. Listing walks every registered provider, reads a
 * catalog when the provider offers one and otherwise a plain model list, then filters and
 * annotates rows. Saving loads or creates the function's preference, pins the provider and model,
 * and writes it with user-pinned authority.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Chat;

/// <summary>
/// The chat model picker over the router: choices resolve through the router (a saved choice is
/// its stored preference), candidates are the chat-selectable models of every registered provider,
/// and a choice is saved as a user-pinned preference for the function type.
/// </summary>
public sealed class ChatModelPickerService(
    ILlmRouter router,
    ILlmProviderRegistry registry,
    ILlmSettingsProvider settings) : IChatModelPickerService
{
    public async Task<ChatModelChoice> ResolveAsync(string functionType, string seedPrompt, bool preferVision, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        LlmModelSelection selection;
        try
        {
            // If the router throws while vision is requested, the catch below retries once without
            // it; when preferVision is false the exception propagates unchanged.
            selection = await router.SelectOptimalModelAsync(functionType, seedPrompt, requiresVision: preferVision).ConfigureAwait(false);
        }
        catch (Exception) when (preferVision)
        {
            // Vision is preferred, not required: with no model that can read images, any chat model is chosen.
            selection = await router.SelectOptimalModelAsync(functionType, seedPrompt, requiresVision: false).ConfigureAwait(false);
        }
        var provider = registry.GetProvider(selection.Provider);
        // A provider the registry does not know yields null here, so the choice reports no vision
        // support instead of failing.
        return new ChatModelChoice(selection.Provider, selection.Model, provider?.SupportsVision(selection.Model) ?? false);
    }

    /// <summary>
    /// A provider that cannot list its models contributes none. Embedding-only models are left
    /// out, and so are models without vision when the function type needs vision.
    /// </summary>
    public async Task<IReadOnlyList<ChatModelCandidate>> ListCandidatesAsync(string functionType, CancellationToken ct = default)
    {
        // Computed once per call; when true, every model its provider says cannot read images is
        // dropped below.
        var visionOnly = ModelScoutFunctionRequirements.RequiresVision(functionType);
        var candidates = new List<ChatModelCandidate>();
        foreach (var provider in registry.GetAllProviders())
        {
            ct.ThrowIfCancellationRequested();
            IReadOnlyList<string> models;
            // Stays empty for providers without a catalog, so their rows carry no context size or
            // pricing.
            IReadOnlyList<LlmCatalogModel> details = [];
            try
            {
                if (provider is ILlmModelCatalogProvider catalogProvider)
                {
                    var catalog = await catalogProvider.GetModelCatalogAsync(ct).ConfigureAwait(false);
                    models = catalog.Models;
                    details = catalog.Details;
                }
                else
                {
                    // WaitAsync stops waiting on cancellation, though the underlying call is not
                    // cancelled; a null list counts as no models.
                    models = await provider.GetAvailableModelsAsync().WaitAsync(ct).ConfigureAwait(false) ?? [];
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A failure while the token is not cancelled skips only this provider; after
                // cancellation the exception propagates and ends the whole listing.
                continue;
            }

            // The provider's frontier default marks the recommended row, compared ignoring case.
            var recommended = ModelDefaults.Frontier(provider.ProviderName);
            // Ids differing only in case collapse to the first one seen, so "GPT-4o" and "gpt-4o"
            // give one row.
            foreach (var model in models.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!ChatModelPickerModel.IsChatSelectableModel(model)) continue;
                var vision = provider.SupportsVision(model);
                if (visionOnly && !vision) continue;
                // A model with no matching catalog entry leaves the optional cost and context
                // fields null.
                var detail = details.FirstOrDefault(d => string.Equals(d.Id, model, StringComparison.OrdinalIgnoreCase));
                candidates.Add(new ChatModelCandidate(
                    provider.ProviderName,
                    model,
                    vision,
                    IsRecommended: string.Equals(model, recommended, StringComparison.OrdinalIgnoreCase),
                    ContextTokens: detail?.ContextTokens,
                    InputCostPerMTok: detail?.InputPricePerMillionUsd,
                    OutputCostPerMTok: detail?.OutputPricePerMillionUsd));
            }
        }

        // Rows follow registry order, then each provider's own model order.
        return candidates;
    }

    public async Task SetChoiceAsync(string functionType, string provider, string model, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(functionType);
        ArgumentException.ThrowIfNullOrWhiteSpace(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        ct.ThrowIfCancellationRequested();

        var now = DateTime.UtcNow;
        // An existing preference is updated in place, keeping its creation fields; only a missing
        // one gets fresh creation fields authored by the user.
        var preference = await settings.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false)
            ?? new LlmFunctionPreference { FunctionType = functionType, CreatedAt = now, CreatedBy = LlmPreferenceAuthors.User };
        preference.PreferredProvider = provider;
        preference.PreferredModel = model;
        preference.IsEnabled = true;
        // One timestamp serves pin and update, so the two stay equal.
        preference.PinnedByUserAt = now;
        preference.UpdatedAt = now;
        preference.UpdatedBy = LlmPreferenceAuthors.User;

        // A refused write becomes an exception, so a caller never believes an unsaved choice was
        // kept.
        if (!await settings.SetFunctionPreferenceAsync(preference, FunctionPreferenceWriteAuthority.UserPinned).ConfigureAwait(false))
            throw new InvalidOperationException($"The model choice for {functionType} could not be saved.");
    }
}
