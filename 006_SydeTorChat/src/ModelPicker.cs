/*
 * Defines the data a chat model picker shows. Each model has an availability category. Provider
 * filter buckets carry a count. Each picker entry holds route, cost, context and vision details
 * and works out from its availability whether it can be chosen.
 */
namespace SydeTor.Chat;

/// <summary>
/// Stable availability categories used by chat model pickers. UI layers can localize
/// the generated labels, while this flag keeps ordering and disabled-state logic typed.
/// </summary>
public enum ChatModelAvailability
{
    Available,
    /// <summary>
    /// Kept apart from Available, yet still selectable under IsSelectable.
    /// </summary>
    Unverified,
    Unavailable
}

/// <summary>Provider filter bucket rendered above a catalog model list.</summary>
public sealed record ChatModelProviderFacet(string Key, string Label, int Count);

/// <summary>
/// Display model for chat model pickers. This keeps preset-backed routes and the
/// runtime catalog fallback in one predictable shape for web, desktop, and CLI.
/// </summary>
public sealed record ChatModelPickerItem(
    string Key,
    string Label,
    string Provider,
    string Model,
    bool Vision,
    ChatModelAvailability Availability,
    string StatusLabel,
    string StatusDetail,
    bool IsSubscription,
    bool IsLocal,
    bool IsFrontier,
    bool IsVerified,
    double? QualityScore,
    int? ContextTokens,
    string? RouteName = null,
    string? DisplayName = null,
    decimal? InputCostPerMTok = null,
    decimal? OutputCostPerMTok = null,
    string? Tier = null,
    string? ProviderKey = null,
    bool CanEnableProvider = false)
{
    /// <summary>
    /// Only Unavailable blocks selection, so Unverified entries stay selectable alongside Available
    /// ones.
    /// </summary>
    public bool IsSelectable => Availability != ChatModelAvailability.Unavailable;
}
