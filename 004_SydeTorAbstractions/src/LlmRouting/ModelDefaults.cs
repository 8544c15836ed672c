/*
 * Supplies per-provider default model identifiers for the frontier, balanced, economy and
 * embedding tiers, and rewrites model identifiers into the form a provider expects. Defaults come
 * from JSON provider packs embedded in this assembly. The packs are read once, on first lookup,
 * into a dictionary keyed by canonical provider name. The same canonicalization is applied when
 * packs load and when callers look up a name, so aliases such as "Anthropic" and "Claude" reach
 * the same entry. When a pack gives no value, frontier, balanced and economy fall back to fixed
 * local-model values, but embedding has no fallback.
 */
using System.Reflection;
using System.Text.Json;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Pack-backed default models and small model identifier normalization helpers.
/// </summary>
public static class ModelDefaults
{
    /// <summary>
    /// ExecutionAndPublication ensures the resource scan runs at most once, even when several
    /// threads make their first lookup at the same time.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, PackModelDefaults>> PackDefaults =
        new(LoadPackDefaults, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Compatibility wrapper for the balanced default model.
    /// </summary>
    public static string? ForProvider(string providerName)
        => Balanced(providerName);

    /// <summary>
    /// Frontier default model for the canonical or display-name provider stem.
    /// </summary>
    public static string? Frontier(string providerName)
        => TryGetPackDefaults(providerName)?.Frontier ?? LocalFrontier(providerName);

    /// <summary>
    /// Balanced default model for the canonical or display-name provider stem.
    /// </summary>
    public static string? Balanced(string providerName)
        => TryGetPackDefaults(providerName)?.Balanced ?? LocalBalanced(providerName);

    /// <summary>
    /// Economy default model for the canonical or display-name provider stem.
    /// </summary>
    public static string? Economy(string providerName)
        => TryGetPackDefaults(providerName)?.Economy ?? LocalEconomy(providerName);

    /// <summary>
    /// Embedding default model for the canonical or display-name provider stem.
    /// </summary>
    public static string? EmbeddingForProvider(string providerName)
        => TryGetPackDefaults(providerName)?.Embedding;

    /// <summary>
    /// Returns null when the name canonicalizes to null or no pack registered it. A pack that
    /// exists but lacks a tier also yields null through the public lookups' null-conditional
    /// access, so that tier still reaches the local fallback.
    /// </summary>
    private static PackModelDefaults? TryGetPackDefaults(string providerName)
    {
        var canonicalName = CanonicalProviderName(providerName);
        return canonicalName is not null && PackDefaults.Value.TryGetValue(canonicalName, out var defaults)
            ? defaults
            : null;
    }

    /// <summary>
    /// Trims and upper-cases, then maps known aliases to one stem: " anthropic " becomes "CLAUDE"
    /// and "grok build cli" becomes "GROKCLI". Other non-blank names pass through upper-cased, and
    /// null or blank gives null. Inner spacing must match exactly, so "Codex  CLI" with two spaces
    /// is not mapped.
    /// </summary>
    private static string? CanonicalProviderName(string providerName)
        => providerName?.Trim().ToUpperInvariant() switch
        {
            "ANTHROPIC" => "CLAUDE",
            "GOOGLE" => "GEMINI",
            "XAI" => "GROK",
            "OPENROUTERAI" => "OPENROUTER",
            "HF" => "HUGGINGFACE",
            "CLAUDE CODE" => "CLAUDECODE",
            "CODEX CLI" => "CODEXCLI",
            "GEMINI CLI" => "GEMINICLI",
            "GROK BUILD" or "GROK CLI" or "GROK BUILD CLI" => "GROKCLI",
            var other when !string.IsNullOrWhiteSpace(other) => other,
            _ => null
        };

    /// <summary>
    /// The local fallbacks compare the trimmed, upper-cased result of
    /// OllamaProviderFamily.CanonicalCatalogName with fixed names. LMSTUDIO has only a balanced
    /// default.
    /// </summary>
    private static string? LocalFrontier(string providerName)
        => OllamaProviderFamily.CanonicalCatalogName(providerName).Trim().ToUpperInvariant() == "OLLAMA"
            ? "qwen3-coder:30b"
            : null;

    private static string? LocalBalanced(string providerName)
        => OllamaProviderFamily.CanonicalCatalogName(providerName).Trim().ToUpperInvariant() switch
        {
            "OLLAMA" => "qwen2.5:7b",
            "LMSTUDIO" => "local-model",
            _ => null
        };

    private static string? LocalEconomy(string providerName)
        => OllamaProviderFamily.CanonicalCatalogName(providerName).Trim().ToUpperInvariant() == "OLLAMA"
            ? "qwen2.5:3b"
            : null;

    /// <summary>
    /// Keeps only embedded resources under the ProviderPacks prefix that end in .json. Packs that
    /// share a canonical name overwrite each other, so the one enumerated last wins.
    /// </summary>
    private static IReadOnlyDictionary<string, PackModelDefaults> LoadPackDefaults()
    {
        var defaults = new Dictionary<string, PackModelDefaults>(StringComparer.OrdinalIgnoreCase);
        var assembly = typeof(ModelDefaults).Assembly;

        foreach (var resourceName in assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith("SydeTor.Abstractions.ProviderPacks.", StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(stream);
                var root = document.RootElement;
                if (!root.TryGetProperty("providerName", out var providerNameElement)
                    || providerNameElement.ValueKind != JsonValueKind.String
                    || !root.TryGetProperty("modelDefaults", out var modelDefaultsElement)
                    || modelDefaultsElement.ValueKind != JsonValueKind.Object)
                {
                    // A pack needs a string providerName and a modelDefaults object, or it
                    // contributes nothing.
                    continue;
                }

                // The null-forgiving operator holds because the value kind was checked to be
                // String. A blank name still canonicalizes to null and is skipped below.
                var canonicalName = CanonicalProviderName(providerNameElement.GetString()!);
                var balanced = ReadOptionalString(modelDefaultsElement, "balanced");
                // Balanced is required because the record's Balanced is non-nullable. A pack
                // without it also loses its frontier, economy and embedding values.
                if (canonicalName is null || balanced is null)
                {
                    continue;
                }

                // Assigning through the indexer, rather than Add, lets a duplicate provider
                // replace the earlier entry instead of throwing.
                defaults[canonicalName] = new PackModelDefaults(
                    Frontier: ReadOptionalString(modelDefaultsElement, "frontier"),
                    Balanced: balanced,
                    Economy: ReadOptionalString(modelDefaultsElement, "economy"),
                    Embedding: ReadOptionalString(modelDefaultsElement, "embedding"));
            }
            catch (JsonException)
            {
                // A malformed provider pack must not prevent other provider defaults from loading.
            }
        }

        return defaults;
    }

    /// <summary>
    /// A missing, non-string or whitespace-only property gives null, so a blank pack entry behaves
    /// like an absent one. Other values come back trimmed.
    /// </summary>
    private static string? ReadOptionalString(JsonElement parent, string propertyName)
        => parent.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()!.Trim()
                : null;

    /// <summary>
    /// Normalizes a model identifier for a specific provider.
    /// </summary>
    /// <param name="providerName">Provider name, case-insensitive.</param>
    /// <param name="modelId">Original model identifier from config.</param>
    /// <returns>Normalized identifier suitable for the provider.</returns>
    /// <remarks>
    /// <para>
    /// Applies provider-specific transformations:
    /// <list type="bullet">
    ///   <item><description>Claude: dots to dashes in versions (haiku-4.5 → haiku-4-5)</description></item>
    ///   <item><description>OpenAI: add -latest suffix for bare aliases (gpt-4o-chat → gpt-4o-chat-latest)</description></item>
    /// </list>
    /// </para>
    /// <example>
    /// <code>
    /// var normalized = ModelDefaults.NormalizeModelId("Claude", "haiku-4.5");
    /// Assert.Equal("haiku-4-5", normalized);
    /// </code>
    /// </example>
    /// </remarks>
    public static string NormalizeModelId(string providerName, string modelId)
    {
        // Null and empty are returned unchanged. Whitespace-only ids go on to the provider switch.
        if (string.IsNullOrEmpty(modelId))
        {
            return modelId;
        }

        // The provider name is upper-cased but not trimmed or passed through
        // CanonicalProviderName, so " Claude" or "Google" leaves the id unchanged.
        return providerName.ToUpperInvariant() switch
        {
            "CLAUDE" or "ANTHROPIC" => DotsToDashesInVersions(modelId),
            "OPENAI" => NormalizeOpenAIModelId(modelId),
            _ => modelId
        };
    }

    private static string NormalizeOpenAIModelId(string id)
    {
        // Bare "gpt-<version>-chat" aliases get the -latest suffix.
        var lower = id.ToLowerInvariant();
        // Example: "gpt-4o-chat" starts with "gpt-", ends with "-chat", has length 11, which is
        // more than 9, and has the digit '4' at index 4, so it becomes "gpt-4o-chat-latest". The
        // length check rejects "gpt-chat", where prefix and suffix overlap. An id already ending
        // in "-latest" fails the suffix test, so it is never suffixed twice.
        if (lower.StartsWith("gpt-", StringComparison.Ordinal)
            && lower.EndsWith("-chat", StringComparison.Ordinal)
            && lower.Length > "gpt--chat".Length
            && char.IsDigit(lower["gpt-".Length]))
        {
            return id + "-latest";
        }

        return id;
    }

    private static string DotsToDashesInVersions(string id)
    {
        // Convert version dots to dashes: 4.5 → 4-5
        // Pattern: replace '.' with '-' only if surrounded by digits
        char[] chars = id.ToCharArray();
        // The first and last characters are skipped because they lack a neighbour on one side.
        // "haiku-4.5" becomes "haiku-4-5", "3.5.1" becomes "3-5-1", and "v.2" stays as it is.
        for (int i = 1; i < chars.Length - 1; i++)
        {
            if (chars[i] == '.' && char.IsDigit(chars[i - 1]) && char.IsDigit(chars[i + 1]))
            {
                chars[i] = '-';
            }
        }
        return new string(chars);
    }

    private sealed record PackModelDefaults(
        string? Frontier,
        string Balanced,
        string? Economy,
        string? Embedding);
}
