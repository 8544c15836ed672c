/*
 * Immutable record pairing a catalog protocol with an argument list and a model prefix.
 */
namespace SydeTor.LlmRouting.Providers;

using System.Text.Json;

internal sealed record SubscriptionCliCatalogExchange(
    SubscriptionCliCatalogProtocol Protocol,
    IReadOnlyList<string> Arguments,
    string ModelPrefix)
{
}
