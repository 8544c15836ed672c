/*
 * Finds the reasoning effort levels for a provider's model. It asks the provider's live model
 * catalog first, and falls back to the static route capabilities when the catalog is unavailable,
 * fails, takes over 15 seconds, or lacks the model.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.Chat;

public static class ChatReasoningOptions
{
    public static async Task<IReadOnlyList<string>> GetAsync(
        ILlmProviderRegistry? registry,
        string provider,
        string model,
        CancellationToken ct = default)
    {
        model = ModelReasoningSelection.Split(model).Model;
        if (registry?.GetProvider(provider) is ILlmModelCatalogProvider reporter)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                // WaitAsync limits the wait even if the provider ignores the token.
                var catalog = await reporter.GetModelCatalogAsync(timeout.Token).WaitAsync(timeout.Token).ConfigureAwait(false);
                if (catalog.ReasoningEfforts.TryGetValue(model, out var efforts)) return efforts;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        // The catch filters only swallow errors while the caller has not cancelled, so a
        // cancellation by the caller surfaces here instead of falling back.
        ct.ThrowIfCancellationRequested();
        return ModelRouteCapabilities.ReasoningEfforts(provider, model);
    }
}
