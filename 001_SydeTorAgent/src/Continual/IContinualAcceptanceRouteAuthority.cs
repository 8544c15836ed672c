using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Owns the final provider invocation decision for an independent acceptance
/// audit. Providers known to bill by subscription or inference effort are
/// excluded by default; authority must consciously retain that exclusion.
/// Rewrite provenance is evaluated within the resulting function type.
/// </summary>
public interface IContinualAcceptanceRouteAuthority
{
    /// <summary>The event-adapter function category, never a model name.</summary>
    string IndependentAuditFunctionType => "agent-chat";

    /// <summary>
    /// The returned options, not those passed in, describe the authorised call. An implementation
    /// may hand back a changed copy, or throw to refuse the call.
    /// </summary>
    Task<LlmRouterOptions> AuthorizeAsync(
        ContinualAcceptanceRequest request,
        string functionType,
        string prompt,
        LlmRouterOptions options,
        CancellationToken ct);
}
