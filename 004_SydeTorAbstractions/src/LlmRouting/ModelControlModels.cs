/*
 * Splits model identifiers into a base name and an optional "@effort" suffix, and rebuilds them;
 * only the listed level names count as an effort suffix.
 */
namespace SydeTor.Abstractions.LlmRouting;

public sealed record ModelFavoriteChange(ModelFavorite Favorite, bool Pinned);
public static class ModelReasoningSelection
{
    static readonly HashSet<string> Levels = new(StringComparer.OrdinalIgnoreCase)
    { "minimal", "low", "medium", "high", "xhigh", "max", "ultra", "none" };
    public static (string Model, string? Effort) Split(string model)
    {
        var i = model.LastIndexOf('@');
        // For example, "m@High" yields ("m", "high"), while "m@fast" and "@high" (where i is 0)
        // stay whole with a null effort.
        return i <= 0 || !Levels.Contains(model[(i + 1)..])
            ? (model, null) : (model[..i], model[(i + 1)..].ToLowerInvariant());
    }
    public static string Combine(string model, string? effort) =>
        string.IsNullOrWhiteSpace(effort) ? Split(model).Model : Split(model).Model + "@" + effort;
}
