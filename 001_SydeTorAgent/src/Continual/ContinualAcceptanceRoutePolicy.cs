using System.Linq;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Pure route invariants applied before any provider handoff.
/// </summary>
public static class ContinualAcceptanceRoutePolicy
{
    /// <summary>
    /// Requests without an objective mission use the provider invocation budget;
    /// with an exact route required, only an explicitly selected subscription
    /// provider does.
    /// </summary>
    public static bool UsesProviderInvocationBudget(ContinualAcceptanceRequest request) =>
        request.UseProviderInvocationBudget
        && request.Objective?.Mission is null
        && (!request.RequireExactRoute
            || request.ExactRouteProvenance is LlmOverrideProvenance.Config or LlmOverrideProvenance.Explicit
            && !string.IsNullOrWhiteSpace(request.Provider)
            && SubscriptionCliCatalog.IsSubscriptionCliProvider(request.Provider));

    /// <summary>
    /// Resolves the execution route for the immutable model token. Without an
    /// explicit provider, only a provider recognised by the catalogue for the
    /// model is accepted; a lexical provider prefix is never treated as evidence.
    /// </summary>
    public static bool TryResolveExecutionFallback(
        ContinualAcceptanceRequest request,
        out ExecutionFallback? route)
    {
        // Set before any early return, so a caller that sees false always reads a null route.
        route = null;
        if (string.IsNullOrWhiteSpace(request.Model))
            return false;

        var provider = request.Provider;
        // Looked up even when a provider is given, but only used when none is. An explicit
        // provider is never checked against the catalogue.
        var modelProvider = SubscriptionCliCatalog.ProviderForModel(request.Model);
        if (string.IsNullOrWhiteSpace(provider))
        {
            // The text before the colon is never compared with the catalogue provider. These
            // checks only test the token's shape.
            var colon = request.Model.IndexOf(':');
            // Rejects a model with no catalogue provider or a malformed token. For example ":m"
            // (colon first), "p:" (colon last), "p: m" (whitespace) and "p:m@" (trailing '@') all
            // fail.
            if (modelProvider is null
                || colon <= 0
                || colon == request.Model.Length - 1
                || request.Model.Any(char.IsWhiteSpace)
                || request.Model.Any(char.IsControl)
                || request.Model.EndsWith('@'))
            {
                return false;
            }
            // The provider comes from the catalogue, not from the token's prefix.
            provider = modelProvider;
        }
        // The model token is passed through unchanged, with the prefix kept.
        route = new ExecutionFallback(provider, request.Model);
        return true;
    }

    /// <summary>Rejects a route whose exact immutable pin was weakened before handoff.</summary>
    public static void RequireExactPin(
        ContinualAcceptanceRequest request,
        LlmRouterOptions options)
    {
        // String != compares ordinally and is case-sensitive, so "Openai" against "openai" fails
        // the pin. Enabled fallback or tool use also fails it.
        if (request.RequireExactRoute
            && (string.IsNullOrWhiteSpace(request.Provider)
                || string.IsNullOrWhiteSpace(request.Model)
                || options.OverrideProvider != request.Provider
                || options.OverrideModel != request.Model
                || !options.DisableFallback
                || options.RequiresToolUse))
        {
            throw new UnauthorizedAccessException(
                "Independent auditing must retain the exact host pin without fallback or tool authority.");
        }
    }

    public sealed record ExecutionFallback(string Provider, string Model);
}
