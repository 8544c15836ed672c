/*
 * Declares the record for a pinned provider and model pair, the record for a pin change, and a
 * helper that splits or joins a "model@effort" name. Combine strips any recognised suffix with
 * Split and then appends the given effort as written, without checking it against the known
 * levels.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// A pinned provider/model pair shown in the TUI's Favorites section.
/// </summary>
/// <param name="Provider">Canonical or display-style provider name.</param>
/// <param name="Model">Raw model identifier exposed by the provider.</param>
public sealed record ModelFavorite(
    string Provider,
    string Model,
    string? RouteName = null);

/// <summary>
/// Result of changing whether a model is pinned.
/// </summary>
public sealed record ModelFavoriteChange(
    ModelFavorite Favorite,
    bool Pinned);

/// <summary>
/// Provides an effort-suffix convention for token-style reasoning model
/// identifiers such as <c>gemini-3-ultra@max</c>.
/// </summary>
public static class ModelReasoningSelection
{
    private static readonly HashSet<string> Levels = new(StringComparer.OrdinalIgnoreCase)
    {
        "minimal", "low", "medium", "high", "xhigh", "max", "ultra", "none"
    };

    /// <summary>Splits a configured model into its API model and effort parts.</summary>
    public static (string Model, string? Effort) Split(string model)
    {
        // Only the last '@' counts, and index > 0 ignores a leading one. "gemini-3-ultra@MAX"
        // splits into ("gemini-3-ultra", "max"), while "model@foo" is returned whole with no
        // effort.
        var index = model.LastIndexOf('@');
        return index > 0 && Levels.Contains(model[(index + 1)..])
            ? (model[..index], model[(index + 1)..].ToLowerInvariant())
            : (model, null);
    }

    /// <summary>Combines a model with an effort suffix, replacing any prior one.</summary>
    public static string Combine(string model, string? effort)
        => string.IsNullOrWhiteSpace(effort) ? Split(model).Model : $"{Split(model).Model}@{effort}";
}
