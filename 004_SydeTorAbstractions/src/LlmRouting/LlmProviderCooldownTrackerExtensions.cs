/*
 * Decides whether a provider, or one provider-and-model route, is currently usable.
 */
namespace SydeTor.Abstractions.LlmRouting;

public static class LlmProviderCooldownTrackerExtensions
{
    /// <summary>
    /// Returns provider availability through trackers that expose route-level
    /// state. Legacy trackers preserve their historical provider-level fallback.
    /// </summary>
    public static bool IsRouteOrProviderAvailable(
        this ILlmProviderCooldownTracker tracker,
        string providerName,
        string? model = null)
    {
        // A null tracker or a blank provider name counts as available.
        if (tracker is null || string.IsNullOrWhiteSpace(providerName))
            return true;
        // The route check is used only when a model is given and the tracker implements
        // ILlmRouteCooldownTracker; otherwise IsAvailable answers for the whole provider.
        return !string.IsNullOrWhiteSpace(model) &&
               tracker is ILlmRouteCooldownTracker routeTracker
            ? routeTracker.IsRouteAvailable(providerName, model)
            : tracker.IsAvailable(providerName);
    }
}
