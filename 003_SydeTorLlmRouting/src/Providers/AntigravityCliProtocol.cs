/*
 * Turns the agy command-line assistant into a text-completion backend through static, stateless
 * helpers. The usual flow runs in this order: table output from the model listing goes through
 * ParseModelSlugs, and ParseModelCatalog builds catalogue entries from it. ResolveModelArgument
 * then maps a requested model and effort hint onto those slugs. Its result feeds
 * BuildPrintArguments, while BuildUserInputEnvelope produces the single stdin line. Finally
 * ParseStreamJsonOutput reduces the NDJSON stdout to text, success, error and token usage.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Wire-format helpers shared between the Antigravity (<c>agy</c>) CLI adapter and its tests.
/// </summary>
public static class AntigravityCliProtocol
{
    /// <summary>Executable name the adapter shells out to (<c>agy</c>, installed by the desktop app).</summary>
    public const string CommandName = "agy";

    /// <summary>Max UTF-8 bytes for a single prompt.</summary>
    public const int MaxSinglePromptBytes = 180_000;

    /// <summary>Approx context-window soft cap (estimated tokens) for a single prompt.</summary>
    public const int MaxSinglePromptContextWindowTokens = 80_000;

    /// <summary>
    /// Inline JSON for the <c>--settings</c> flag, denying every agy tool (agent, browser,
    /// filesystem, web, subagent). SydeTor wants pure text completions: it owns the tool loop.
    /// </summary>
    public const string PureTextSettingsJson = "{\"permissions\":{\"deny\":[\"*\"]}}";

    /// <summary>
    /// Whether <paramref name="executablePath"/> points at the Antigravity CLI binary (file name
    /// matches <c>agy</c>, case-insensitive, extension-agnostic).
    /// </summary>
    public static bool IsAntigravityExecutable(string executablePath)
    {
        // Null, empty or whitespace-only paths are rejected before any path handling.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Outer whitespace, then surrounding quotes, are stripped, and backslashes become forward
        // slashes so Windows-style paths split on any OS. For example "\"C:\tools\agy.exe\""
        // becomes C:/tools/agy.exe, whose extensionless name agy matches.
        var fileName = Path.GetFileNameWithoutExtension(executablePath.Trim().Trim('"').Replace('\\', '/'));
        return fileName.Equals(CommandName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parses <c>agy models list -f table</c> into Swarm Studio catalogue entries.</summary>
    public static LlmModelCatalog ParseModelCatalog(string? standardOutput, string modelPrefix)
    {
        // Each id is prefix, colon, slug, e.g. prefix "p" and slug gemini-3-flash-medium give
        // "p:gemini-3-flash-medium". ResolveModelArgument strips everything up to the first colon,
        // so these ids map back to the bare slug. Empty output yields an empty catalogue.
        var slugs = ParseModelSlugs(standardOutput);
        var models = new List<string>(slugs.Count);
        var details = new List<LlmCatalogModel>(slugs.Count);
        foreach (var slug in slugs)
        {
            var fullId = modelPrefix + ":" + slug;
            models.Add(fullId);
            details.Add(new LlmCatalogModel(fullId, null, true, null, null, null));
        }

        return new LlmModelCatalog(models, "Installed Antigravity CLI catalog")
        {
            Details = details
        };
    }

    /// <summary>Extracts model slugs from <c>agy models list -f table</c> output.</summary>
    public static IReadOnlyList<string> ParseModelSlugs(string? standardOutput)
    {
        if (string.IsNullOrWhiteSpace(standardOutput))
        {
            return Array.Empty<string>();
        }

        var slugs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Trim also removes a trailing '\r', so CRLF output parses the same as LF output.
        foreach (var raw in standardOutput.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Only the first tab-separated cell is a candidate slug; lines without a tab, or
            // starting with one, are skipped.
            var tab = line.IndexOf('\t');
            if (tab <= 0)
            {
                continue;
            }

            var slug = line[..tab].Trim();
            // Duplicates are detected case-insensitively, so the first spelling wins and catalogue
            // order is preserved.
            if (!IsPlausibleModelSlug(slug) || !seen.Add(slug))
            {
                continue;
            }

            slugs.Add(slug);
        }

        return slugs;
    }

    /// <summary>
    /// Accepts 3 to 128 characters, starting with an ASCII letter and containing only ASCII
    /// letters, digits, '-', '.' or '_'. For example gemini-3.5-pro-high passes, while "a b" or
    /// "1abc" fail.
    /// </summary>
    private static bool IsPlausibleModelSlug(string slug)
    {
        if (slug.Length < 3 || slug.Length > 128)
        {
            return false;
        }

        if (!char.IsAsciiLetter(slug[0]))
        {
            return false;
        }

        foreach (var ch in slug)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves the agy <c>--model</c> argument. <paramref name="reasoningEffort"/>
    /// (<c>low</c>|<c>medium</c>|<c>high</c>|<c>xhigh</c>) overrides the
    /// bare <c>pro</c>/<c>flash</c> aliases — exact catalog ids still pass through verbatim.
    /// </summary>
    public static string? ResolveModelArgument(
        string? normalizedModel,
        IReadOnlyList<string>? discoveredSlugs = null,
        string? reasoningEffort = null)
    {
        // An unrecognised effort becomes null, which turns off all suffix matching below.
        var effort = NormalizeEffortTier(reasoningEffort);

        if (string.IsNullOrWhiteSpace(normalizedModel))
        {
            // With no model requested, only an effort match can choose a slug; otherwise null is
            // returned and BuildPrintArguments omits --model.
            return ResolveEffortForAlias(discoveredSlugs, effort, preferFlash: false);
        }

        var trimmed = normalizedModel.Trim();
        // Drops a catalogue prefix up to the first colon, so "p:pro" is handled as the alias pro.
        var colon = trimmed.IndexOf(':');
        if (colon >= 0)
        {
            trimmed = trimmed[(colon + 1)..].Trim();
        }

        if (trimmed.Length is 0
            || trimmed.Equals("default", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveEffortForAlias(discoveredSlugs, effort, preferFlash: false);
        }

        if (trimmed.Equals("pro", StringComparison.OrdinalIgnoreCase))
        {
            // An effort match is tried first, then PickPreferredSlug as a fallback. With effort
            // low this can return a flash slug, because the low tier prefers flash even for pro.
            // Example: slugs [gemini-3-flash-medium, gemini-3.5-pro-high] with effort medium find
            // no non-flash -medium slug, so the fallback returns gemini-3.5-pro-high.
            return ResolveEffortForAlias(discoveredSlugs, effort, preferFlash: false)
                ?? PickPreferredSlug(discoveredSlugs, preferFlash: false);
        }

        if (trimmed.Equals("flash", StringComparison.OrdinalIgnoreCase))
        {
            // Flash skips ResolveEffortForAlias and matches the tier suffix on flash slugs
            // directly.
            return ResolveFlashForEffort(discoveredSlugs, effort)
                ?? PickPreferredSlug(discoveredSlugs, preferFlash: true);
        }

        // Any other name, such as an exact slug, is returned unchanged without checking it against
        // the catalogue.
        return trimmed;
    }

    /// <summary>Normalizes a reasoning-effort hint to <c>low</c>|<c>medium</c>|<c>high</c>|<c>xhigh</c>, otherwise null.</summary>
    internal static string? NormalizeEffortTier(string? reasoningEffort)
    {
        if (string.IsNullOrWhiteSpace(reasoningEffort))
        {
            return null;
        }

        var key = reasoningEffort.Trim().ToLowerInvariant();
        // Case and outer whitespace are normalised, so " HIGH" becomes high; any other word yields
        // null.
        return key is "low" or "medium" or "high" or "xhigh" ? key : null;
    }

    /// <summary>
    /// Within the discovered catalog, selects a gemini slug whose suffix encodes the requested
    /// tier (e.g. <c>gemini-3.5-pro-high</c>, <c>gemini-3-flash-medium</c>) — agy <c>--effort</c>
    /// flags are per-model suffixes, not a CLI argument.
    /// </summary>
    private static string? ResolveEffortForAlias(
        IReadOnlyList<string>? slugs,
        string? normalizedEffort,
        bool preferFlash)
    {
        if (normalizedEffort is null || slugs is null || slugs.Count == 0)
        {
            return null;
        }

        // The leading hyphen keeps tiers apart: gemini-x-xhigh does not end with -high, so high
        // and xhigh never match each other's slugs.
        string suffix = $"-{normalizedEffort}";

        if (normalizedEffort == "low")
        {
            // The Low tier prefers a Flash slug with the tier suffix, then any gemini slug with it.
            return slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                && s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                && s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                ?? slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                    && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                    && s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        }

        // For medium, high and xhigh, the non-flash path takes the first gemini slug in catalogue
        // order that has the suffix and contains neither flash nor orchestrator.
        return preferFlash
            ? ResolveFlashForEffort(slugs, normalizedEffort)
            : slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                && s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    private static string? ResolveFlashForEffort(IReadOnlyList<string>? slugs, string? normalizedEffort)
    {
        if (normalizedEffort is null || slugs is null || slugs.Count == 0)
        {
            return null;
        }

        string suffix = $"-{normalizedEffort}";
        // Returns the first matching slug in catalogue order, or null when no flash slug carries
        // the tier suffix.
        return slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
            && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
            && s.Contains("flash", StringComparison.OrdinalIgnoreCase)
            && s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used when no effort is given or no slug matched. Flash tries -medium, then -high, then any
    /// slug containing flash; other requests try non-flash gemini slugs ending -high, then -medium,
    /// then any non-flash gemini slug.
    /// </summary>
    private static string? PickPreferredSlug(IReadOnlyList<string>? slugs, bool preferFlash)
    {
        if (slugs is null || slugs.Count == 0)
        {
            return null;
        }

        if (preferFlash)
        {
            return slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                    && s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                    && s.EndsWith("-medium", StringComparison.OrdinalIgnoreCase))
                ?? slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                    && s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                    && s.EndsWith("-high", StringComparison.OrdinalIgnoreCase))
                ?? slugs.FirstOrDefault(s => s.Contains("flash", StringComparison.OrdinalIgnoreCase));
        }

        return slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                && s.EndsWith("-high", StringComparison.OrdinalIgnoreCase))
            ?? slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                && s.EndsWith("-medium", StringComparison.OrdinalIgnoreCase))
            ?? slugs.FirstOrDefault(s => s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                && !s.Contains("flash", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Serializes one <c>--input-format stream-json</c> user line (newline-terminated).</summary>
    public static string BuildUserInputEnvelope(string prompt)
    {
        // The @ prefix lets the keyword serve as the property name, giving
        // {"event":"user","message":{"content":…}}. The serializer escapes newlines inside the
        // prompt, so the envelope stays one NDJSON line.
        var envelope = new { @event = "user", message = new { content = prompt } };
        return JsonSerializer.Serialize(envelope) + "\n";
    }

    /// <summary>
    /// Argument list for a pure-text print job:
    /// <c>agy --input-format stream-json --output-format stream-json --disable-slash-commands --settings {json} [--model …]</c>.
    /// </summary>
    public static IReadOnlyList<string> BuildPrintArguments(string? resolvedModel)
    {
        // Each flag and its value are separate list elements in flag-then-value order. The
        // settings JSON is passed as a single element.
        var args = new List<string>
        {
            "--input-format",
            "stream-json",
            "--output-format",
            "stream-json",
            "--disable-slash-commands",
            "--settings",
            PureTextSettingsJson
        };

        // A null or blank resolution leaves model choice to agy's own default.
        if (!string.IsNullOrWhiteSpace(resolvedModel))
        {
            args.Add("--model");
            args.Add(resolvedModel);
        }

        return args;
    }

    /// <summary>
    /// Parses the <c>stream-json</c> NDJSON transcript: concatenates
    /// <c>step_update</c>/<c>agent_response</c> <c>text_delta</c>s and reads the terminal
    /// <c>result</c> object (<c>status</c>/<c>response</c>/<c>error</c>/<c>usage</c>).
    /// </summary>
    public static StreamJsonOutcome ParseStreamJsonOutput(string? standardOutput)
    {
        // Empty output counts as failure with empty text, no usage and no error.
        if (string.IsNullOrWhiteSpace(standardOutput))
        {
            return new StreamJsonOutcome(false, string.Empty);
        }

        var deltas = new StringBuilder();
        string? resultResponse = null;
        string? resultError = null;
        bool? resultSuccess = null;
        ChatUsage? usage = null;

        foreach (var rawLine in standardOutput.Split('\n'))
        {
            var line = rawLine.Trim();
            // Lines that do not start with '{' are skipped, as are malformed JSON and non-object
            // roots, so stray log lines cannot break parsing.
            if (line.Length is 0 || line[0] != '{')
            {
                continue;
            }

            JsonObject? root;
            try
            {
                root = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException)
            {
                continue;
            }

            if (root is null)
            {
                continue;
            }

            var eventKind = (string?)root["event"];
            // Only non-empty text deltas from agent_response steps are collected; other step types
            // are ignored.
            if (string.Equals(eventKind, "step_update", StringComparison.OrdinalIgnoreCase)
                && root["step_update"] is JsonObject stepUpdate
                && string.Equals((string?)stepUpdate["step_type"], "agent_response", StringComparison.OrdinalIgnoreCase)
                && (string?)stepUpdate["text_delta"] is { Length: > 0 } delta)
            {
                deltas.Append(delta);
                continue;
            }

            // A later result event overwrites every field from an earlier one, so the last result
            // wins.
            if (string.Equals(eventKind, "result", StringComparison.OrdinalIgnoreCase)
                && root["result"] is JsonObject result)
            {
                var status = (string?)result["status"];
                // Any status other than SUCCESS, including a missing one, marks the run as failed
                // once a result event exists.
                resultSuccess = string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase);
                resultResponse = (string?)result["response"];
                resultError = (string?)result["error"];
                usage = ReadUsageObject(result["usage"] as JsonObject);
            }
        }

        // The result's response takes precedence over the streamed deltas. Example: deltas "Hel"
        // and "lo" with a blank response yield "Hello".
        var text = !string.IsNullOrWhiteSpace(resultResponse)
            ? resultResponse.Trim()
            : deltas.ToString().Trim();

        // With no result event, success is inferred from whether any text was collected.
        return new StreamJsonOutcome(resultSuccess ?? text.Length > 0, text, usage, resultError);
    }

    /// <summary>Reads the <c>usage</c> object shape (<c>input_tokens</c>, <c>output_tokens</c>, <c>cache_read_tokens</c>).</summary>
    public static ChatUsage? ReadUsageObject(JsonObject? usage)
    {
        if (usage is null)
        {
            return null;
        }

        var inputTokens = ReadNonNegativeInt(usage["input_tokens"]);
        var outputTokens = ReadNonNegativeInt(usage["output_tokens"]);
        var cacheReadTokens = ReadNonNegativeInt(usage["cache_read_tokens"]);

        // Input and output counts are both required; a missing or invalid cache count falls back
        // to 0.
        if (!inputTokens.HasValue || !outputTokens.HasValue)
        {
            return null;
        }

        return new ChatUsage(inputTokens.Value, outputTokens.Value)
        {
            CachedInputTokens = cacheReadTokens ?? 0
        };
    }

    private static int? ReadNonNegativeInt(JsonNode? node)
    {
        // Missing keys, objects and arrays all yield null.
        if (node is not JsonValue value)
        {
            return null;
        }

        // Negative values and values beyond the int range yield null; the long path accepts only
        // values that fit in an int.
        if (value.TryGetValue<int>(out var intValue) && intValue >= 0)
        {
            return intValue;
        }

        if (value.TryGetValue<long>(out var longValue) && longValue is >= 0 and <= int.MaxValue)
        {
            return (int)longValue;
        }

        return null;
    }

    /// <summary>Minimal outcome of a completed agy stream-json transcript.</summary>
    public sealed record StreamJsonOutcome(bool IsSuccess, string Text, ChatUsage? Usage = null, string? Error = null);
}
