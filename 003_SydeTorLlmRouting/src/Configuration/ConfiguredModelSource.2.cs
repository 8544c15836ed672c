/*
 * Holds one user-configured model discovery endpoint and checks its settings. Validate throws on
 * the first failed rule; passing false skips only the model check, so a source can be validated
 * before its models are discovered. Provider appends Id for Compatible sources so that several of
 * them stay distinct.
 */
using System.Text.RegularExpressions;

namespace SydeTor.LlmRouting.Configuration;

/// <summary>
/// A user-configured model discovery endpoint. It intentionally stores
/// only the name of an environment variable, never an API key itself.
/// </summary>
public sealed record ConfiguredModelSource
{
    /// <summary>
    /// Stored as 32 hex digits without dashes, which is the only form Validate accepts.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "OpenRouter";
    public string Endpoint { get; init; } = "https://openrouter.ai/api/v1";
    public string Model { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool RequiresApiKey { get; init; } = true;
    public string ApiKeyEnvironmentVariable { get; init; } = null!;

    /// <summary>Stable provider name used by the rest of the router.</summary>
    public string Provider => Kind == "Compatible" ? $"Compatible-{Id}" : Kind;

    public void Validate(bool requireModel = true)
    {
        // Name must be 1 to 64 characters and start with a letter or digit, so "_a" fails and
        // "a-1" passes.
        if (!Guid.TryParseExact(Id, "N", out _) ||
            !Regex.IsMatch(Name, @"^[a-zA-Z0-9][a-zA-Z0-9_-]{0,63}$"))
            throw new InvalidOperationException("Give the source a name using letters, numbers, dashes or underscores.");
        if (Kind is not ("OpenRouter" or "Ollama"
            or "LMStudio" or "Compatible"))
            throw new InvalidOperationException("Choose a supported connection type.");
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme is not ("https" or "http") ||
            (endpoint.Scheme == "http" && !endpoint.IsLoopback) ||
            endpoint.UserInfo.Length > 0 || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0)
            throw new InvalidOperationException("Use an HTTPS API base URL, or HTTP on localhost. Keep credentials out of the URL.");
        if (requireModel && string.IsNullOrWhiteSpace(Model))
            throw new InvalidOperationException("Discover models and choose one, or enter a model ID.");
        // Skipped when no variable name is set; a name given for a source with RequiresApiKey
        // false is rejected.
        if (!string.IsNullOrEmpty(ApiKeyEnvironmentVariable) &&
            (!RequiresApiKey || !Regex.IsMatch(ApiKeyEnvironmentVariable, @"^[A-Z_][A-Z0-9_]{0,127}$")))
            throw new InvalidOperationException("Use an uppercase API key environment variable name for a keyed source.");
    }
}
