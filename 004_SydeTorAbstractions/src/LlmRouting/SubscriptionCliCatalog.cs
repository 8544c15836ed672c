namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// The providers that run models through a paid CLI subscription. Each names its models with its
/// own prefix (<c>claude-code:</c>, <c>codex-cli:</c>, ...), and <c>prefix:default</c> lets the
/// CLI pick its own model.
/// </summary>
public static class SubscriptionCliCatalog
{
    private sealed record Entry(string Provider, string ModelPrefix, string FriendlyName);

    private static readonly Entry[] Entries =
    [
        new("ClaudeCode", "claude-code:", "Claude Code"),
        new("CodexCli", "codex-cli:", "Codex CLI"),
        new("GeminiCli", "gemini-cli:", "Gemini CLI"),
        new("GrokCli", "grok-cli:", "Grok CLI"),
    ];

    private static Entry? Find(string? provider) =>
        string.IsNullOrWhiteSpace(provider)
            ? null
            : Entries.FirstOrDefault(e => e.Provider.Equals(provider.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>True when <paramref name="provider"/> is one of the subscription CLI providers (ignoring case).</summary>
    public static bool IsSubscriptionCliProvider(string? provider) => Find(provider) is not null;

    /// <summary>The CLI provider whose prefix the model carries, or null.</summary>
    public static string? ProviderForModel(string? model) =>
        string.IsNullOrWhiteSpace(model)
            ? null
            : Entries.FirstOrDefault(e => model.Trim().StartsWith(e.ModelPrefix, StringComparison.OrdinalIgnoreCase))?.Provider;

    /// <summary>The model that lets the CLI choose (<c>prefix:default</c>), or null for other providers.</summary>
    public static string? DefaultModelForProvider(string? provider) =>
        Find(provider) is { } entry ? entry.ModelPrefix + "default" : null;

    /// <summary>A readable name for a CLI provider; any other provider name is returned trimmed.</summary>
    public static string FriendlyProviderName(string? provider) =>
        Find(provider)?.FriendlyName ?? provider?.Trim() ?? "";
}
