using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// A user preference that can override automatic local selection. It names an
/// artifact, not a server family, so Ollama and llama.cpp GGUFs are peers.
/// </summary>
public sealed record LocalModelPreference(
    string Endpoint,
    string Model,
    string? Digest,
    LocalModelBehavior Behavior,
    bool UseOnDecline = true,
    string? PublisherUrl = null);

/// <summary>
/// Evidence carries the reason the behavior was assigned alongside it.
/// </summary>
public sealed record LocalModelClassification(LocalModelBehavior Behavior, string Evidence)
{
    /// <summary>
    /// True only for the Abliterated and Uncensored behaviors; every other classification counts as
    /// not reduced.
    /// </summary>
    public bool ReducedRefusal => Behavior is LocalModelBehavior.Abliterated or LocalModelBehavior.Uncensored;
}
