/*
 * Two catalog protocol options with explicit values; CodexAppServer is zero, so it is the enum's
 * default.
 */
namespace SydeTor.LlmRouting.Providers;

public enum SubscriptionCliCatalogProtocol
{
    CodexAppServer = 0,
    ClaudeInitialize = 1
}
