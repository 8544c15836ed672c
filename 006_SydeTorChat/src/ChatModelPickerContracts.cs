namespace SydeTor.Chat;

/// <summary>The filter chips of the chat model picker.</summary>
public enum ChatModelPickerFilter
{
    All,
    Best,
    Pinned,
    Subscription,
    Local,
    Vision,
    Budget
}

/// <summary>
/// One model the picker can offer, as the host knows it: route, vision support, whether the
/// provider recommends it, and the catalog details shown on its row.
/// </summary>
public sealed record ChatModelCandidate(
    string Provider,
    string Model,
    bool SupportsVision,
    bool IsRecommended = false,
    string? DisplayName = null,
    int? ContextTokens = null,
    decimal? InputCostPerMTok = null,
    decimal? OutputCostPerMTok = null,
    string? Tier = null);

/// <summary>The model a chat surface will use for a function type.</summary>
public sealed record ChatModelChoice(string Provider, string Model, bool SupportsVision);

/// <summary>An image attached to a chat message, base64-encoded with its media type.</summary>
public sealed record ChatImageAttachment(string FileName, string MediaType, string Base64Data);

/// <summary>
/// Chooses and lists the models a chat surface may use for one function type.
/// </summary>
public interface IChatModelPickerService
{
    /// <summary>The saved choice for <paramref name="functionType"/>, else the route the router selects.</summary>
    Task<ChatModelChoice> ResolveAsync(string functionType, string seedPrompt, bool preferVision, CancellationToken ct = default);

    /// <summary>The chat-selectable models of every provider the router knows.</summary>
    Task<IReadOnlyList<ChatModelCandidate>> ListCandidatesAsync(string functionType, CancellationToken ct = default);

    /// <summary>Saves the user's choice for <paramref name="functionType"/>.</summary>
    Task SetChoiceAsync(string functionType, string provider, string model, CancellationToken ct = default);
}
