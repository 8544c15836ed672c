/*
 * Small rules the native Ollama driver applies to names and prompts. An MLX build of a model runs
 * only on Apple Silicon; every other artifact runs on any machine Ollama runs on. A prompt may
 * mark the end of a stable prefix with PromptCaching.Boundary: the driver reports the prefix's
 * length and sends the prompt without the marker. Keyword lists become one whole-word regex.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SydeTor.LlmRouting.Providers;

public static class LocalModelArtifactCompatibility
{
    public static bool IsCompatibleWithCurrentProcess(string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return false;
        var isMlx = model.Contains("mlx", StringComparison.OrdinalIgnoreCase);
        return !isMlx || (OperatingSystem.IsMacOS() && RuntimeInformation.ProcessArchitecture == Architecture.Arm64);
    }
}

public static class PromptCaching
{
    /// <summary>Placed between the part of a prompt that repeats across calls and the part that changes.</summary>
    public const string Boundary = "\u001E[prompt-cache-boundary]\u001E";

    /// <summary>The prefix before the first boundary (null without one) and the rest.</summary>
    public static (string? Prefix, string Remainder) Split(string prompt)
    {
        var at = prompt.IndexOf(Boundary, StringComparison.Ordinal);
        return at < 0 ? (null, prompt) : (prompt[..at], prompt[(at + Boundary.Length)..]);
    }

    /// <summary>The prompt without any boundary markers.</summary>
    public static string Strip(string prompt) => prompt.Replace(Boundary, "", StringComparison.Ordinal);
}

internal static class SemanticMatchHelper
{
    /// <summary>Matches any of the keywords as a whole word, ignoring case.</summary>
    public static Regex BuildKeywordRegex(IReadOnlyList<string> keywords)
    {
        var words = keywords.Where(word => !string.IsNullOrWhiteSpace(word)).Select(word => Regex.Escape(word.Trim())).ToList();
        return new Regex(words.Count == 0 ? "(?!)" : $@"\b(?:{string.Join("|", words)})\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    }
}
