using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Configuration;

/// <summary>The routing configuration's view of which providers run through a subscription CLI.</summary>
public static class SubscriptionCliProviders
{
    public static bool IsSubscriptionCliProvider(string? providerName)
        => !string.IsNullOrWhiteSpace(providerName) && SubscriptionCliCatalog.IsSubscriptionCliProvider(providerName);
}
