/*
 * Describes one user-configured model source and checks its settings before use. Defaults describe
 * an enabled, keyed hosted source with a fresh id, and Validate throws on the first rule broken,
 * with a message meant for the user.
 */
using System;
using System.Text.RegularExpressions;

namespace SydeTor.LlmRouting.Configuration;

public sealed record ConfiguredModelSource
{
    /// <summary>
    /// Thirty-two hex digits with no dashes, the same "N" format that Validate requires.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "OpenRouter";
    public string Endpoint { get; init; } = "https://openrouter.ai/api/v1";
    public string Model { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool RequiresApiKey { get; init; } = true;
    public bool SupportsImages { get; init; }
    public bool PreserveReasoning { get; init; }
    public string? ApiKeyEnvironmentVariable { get; init; }
    /// <summary>
    /// For example, Kind "Compatible" with Id "ab12…" gives "Compatible-ab12…"; every other kind
    /// returns Kind unchanged.
    /// </summary>
    public string Provider => Kind == "Compatible" ? "Compatible-" + Id : Kind;

    public void Validate(bool requireModel = true)
    {
        // Names are 1 to 64 characters and must start with a letter or digit.
        if (!Guid.TryParseExact(Id, "N", out _) || !Regex.IsMatch(Name, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,63}$"))
            throw new InvalidOperationException("Give the source a name using letters, numbers, dashes or underscores.");
        if (Kind is not ("OpenRouter" or "Ollama" or "LMStudio" or "Compatible"))
            throw new InvalidOperationException("Choose a supported connection type.");
        // Plain HTTP is accepted only for loopback hosts, and the URL may not carry a user, query
        // or fragment.
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") || uri.Scheme == "http" && !uri.IsLoopback || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidOperationException("Use an HTTPS API base URL, or HTTP on localhost. Keep credentials out of the URL.");
        if (requireModel && string.IsNullOrWhiteSpace(Model))
            throw new InvalidOperationException("Discover models and choose one, or enter a model ID.");
        // A null or empty variable name is skipped; otherwise it is allowed only on keyed sources
        // and must be 1 to 128 characters of uppercase letters, digits or underscores, not
        // starting with a digit.
        if (ApiKeyEnvironmentVariable is { Length: > 0 } env && (!RequiresApiKey || !Regex.IsMatch(env, "^[A-Z_][A-Z0-9_]{0,127}$")))
            throw new InvalidOperationException("Use an uppercase API key environment variable name for a keyed source.");
    }
}
