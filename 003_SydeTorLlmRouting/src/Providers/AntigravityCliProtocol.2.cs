/*
 * Helpers that drive an external chat command-line tool as a plain text completer. They recognise
 * its executable by file name, turn its tab-separated model listing into a catalog of prefixed
 * model names, and map a requested model, including the "pro" and "flash" aliases, to a --model
 * argument. They also build the process arguments and the single JSON line written to stdin, and
 * ParseStreamJsonOutput turns the newline-delimited JSON the process prints into text, success,
 * error and token usage. All members are static and share no state. ResolveModelArgument can take
 * the slugs from ParseModelSlugs, and its result feeds BuildPrintArguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Antigravity CLI (<c>agy</c>) protocol helpers: model catalog parsing, pure-text stream-json
/// chat exchange over stdin/stdout, and model slug normalization.
/// </summary>
public static class AntigravityCliProtocol
{
    public const string CommandName = "agy";

    /// <summary>Single-prompt byte ceiling.</summary>
    public const int MaxSinglePromptBytes = 180_000;
    /// <summary>Single-turn prompt budget in context-window tokens.</summary>
    public const int MaxSinglePromptContextWindowTokens = 66_000;

    /// <summary>Deny all tools so the CLI acts as a pure-text API.</summary>
    public const string PureTextSettingsJson = "{\"permissions\":{\"deny\":[\"*\"]}}";

    /// <summary>
    /// Compares only the file name without extension, ignoring case, after trimming whitespace and
    /// surrounding double quotes. Backslashes become slashes so Windows-style paths split on any
    /// OS: a quoted C:\tools\AGY.exe yields AGY and matches, while agy-old does not.
    /// </summary>
    public static bool IsAntigravityExecutable(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return false;
        return System.IO.Path.GetFileNameWithoutExtension(executablePath.Trim().Trim('"').Replace('\\', '/'))
            .Equals(CommandName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each slug becomes "&lt;modelPrefix&gt;:&lt;slug&gt;" in both the name list and the detail
    /// entries, keeping the order from ParseModelSlugs; for example, prefix "agy" with slug
    /// "m-high" gives "agy:m-high". Empty output gives an empty catalog.
    /// </summary>
    public static LlmModelCatalog ParseModelCatalog(string standardOutput, string modelPrefix)
    {
        var slugs = ParseModelSlugs(standardOutput);
        var models = new List<string>(slugs.Count);
        var details = new List<LlmCatalogModel>(slugs.Count);
        foreach (var slug in slugs)
        {
            var wire = $"{modelPrefix}:{slug}";
            models.Add(wire);
            details.Add(new LlmCatalogModel(wire));
        }
        return new LlmModelCatalog(models, "Installed Antigravity CLI catalog") { Details = details };
    }

    /// <summary>
    /// Splits on \n and trims each line, which also drops a trailing \r. A row counts only if a tab
    /// follows at least one character, and the text before the first tab is the candidate:
    /// "model-a\tdescription" gives "model-a". Duplicates are compared without regard to case, the
    /// first spelling is kept, and first-seen order is preserved.
    /// </summary>
    public static IReadOnlyList<string> ParseModelSlugs(string standardOutput)
    {
        if (string.IsNullOrWhiteSpace(standardOutput)) return Array.Empty<string>();
        var slugs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in standardOutput.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0) continue;

            // Tab-separated rows; the slug is the first column.
            var tabIndex = line.IndexOf('\t');
            if (tabIndex <= 0) continue;
            var slug = line[..tabIndex].Trim();
            if (!IsPlausibleModelSlug(slug)) continue;
            if (seen.Add(slug)) slugs.Add(slug);
        }
        return slugs;
    }

    /// <summary>
    /// Accepts 3 to 128 characters that start with an ASCII letter and continue only with ASCII
    /// letters, digits, '-', '.' or '_'. So "1abc" and "a b" are rejected.
    /// </summary>
    private static bool IsPlausibleModelSlug(string slug)
    {
        if (slug.Length < 3 || slug.Length > 128) return false;
        if (!char.IsAsciiLetter(slug[0])) return false;
        foreach (var ch in slug)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_')) return false;
        }
        return true;
    }

    /// <summary>
    /// Maps a normalized <c>provider:&lt;tag&gt;</c> string to the bare <c>--model</c>
    /// argument; <c>null</c> leaves the choice to the CLI.
    /// </summary>
    public static string? ResolveModelArgument(string? normalizedModel, IReadOnlyList<string>? discoveredSlugs = null)
    {
        // Only the text after the first colon is kept, so "agy:pro" becomes "pro", while a value
        // without a colon is used whole. Blank, "default" and "auto" give null, so no --model flag
        // is sent.
        if (string.IsNullOrWhiteSpace(normalizedModel)) return null;
        var raw = normalizedModel.Trim();
        var colon = raw.IndexOf(':');
        if (colon >= 0) raw = raw[(colon + 1)..].Trim();
        if (raw.Length == 0 || raw.Equals("default", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return null;

        // The aliases are resolved against the discovered slugs. They give null when no slugs were
        // supplied or none match, which also leaves the choice to the CLI. Any other value passes
        // through unchanged.
        if (raw.Equals("pro", StringComparison.OrdinalIgnoreCase))
            return PickPreferredSlug(discoveredSlugs, preferFlash: false);
        if (raw.Equals("flash", StringComparison.OrdinalIgnoreCase))
            return PickPreferredSlug(discoveredSlugs, preferFlash: true);

        return raw;
    }

    /// <summary>
    /// Returns the first match in list order from a fallback chain. For flash it tries "gemini-"
    /// plus "flash" ending "-medium", then the same ending "-high", then any slug containing
    /// "flash". For pro it tries "gemini-" without "flash" or "orchestrator" ending "-high", then
    /// ending "-medium", then any "gemini-" slug without "flash". Example: for
    /// [gemini-a-flash-high, gemini-a-flash-medium], flash picks the second entry.
    /// </summary>
    private static string? PickPreferredSlug(IReadOnlyList<string>? slugs, bool preferFlash)
    {
        if (slugs is null || slugs.Count == 0) return null;
        if (preferFlash)
        {
            return slugs.FirstOrDefault(s =>
                      s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                      && s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                      && s.EndsWith("-medium", StringComparison.OrdinalIgnoreCase))
                  ?? slugs.FirstOrDefault(s =>
                      s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                      && s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                      && s.EndsWith("-high", StringComparison.OrdinalIgnoreCase))
                  ?? slugs.FirstOrDefault(s => s.Contains("flash", StringComparison.OrdinalIgnoreCase));
        }

        return slugs.FirstOrDefault(s =>
                  s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                  && !s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                  && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                  && s.EndsWith("-high", StringComparison.OrdinalIgnoreCase))
              ?? slugs.FirstOrDefault(s =>
                  s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                  && !s.Contains("flash", StringComparison.OrdinalIgnoreCase)
                  && !s.Contains("orchestrator", StringComparison.OrdinalIgnoreCase)
                  && s.EndsWith("-medium", StringComparison.OrdinalIgnoreCase))
              ?? slugs.FirstOrDefault(s =>
                  s.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                  && !s.Contains("flash", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One stream-json user envelope line (terminated with \n for the CLI reader).</summary>
    public static string BuildUserInputEnvelope(string prompt)
    {
        // Serializing escapes quotes and newlines in the prompt, so the envelope stays one JSON
        // line, e.g. {"type":"user","message":{"content":"hi"}}. The appended \n ends that line
        // for the reader.
        var envelope = new
        {
            type = "user",
            message = new { content = prompt }
        };
        return JsonSerializer.Serialize(envelope) + "\n";
    }

    /// <summary>Print-mode arguments for a single pure-text completion.</summary>
    public static IReadOnlyList<string> BuildPrintArguments(string? resolvedModel)
    {
        // Input and output both use stream-json to match BuildUserInputEnvelope and
        // ParseStreamJsonOutput. The settings deny every tool.
        var args = new List<string>
        {
            "--input-format", "stream-json",
            "--output-format", "stream-json",
            "--disable-slash-commands",
            "--settings", PureTextSettingsJson
        };
        // A null or blank value from ResolveModelArgument adds no --model flag at all.
        if (!string.IsNullOrWhiteSpace(resolvedModel))
        {
            args.Add("--model");
            args.Add(resolvedModel);
        }
        return args;
    }

    public sealed record StreamJsonOutcome(bool IsSuccess, string Text, ChatUsage? Usage, string? Error);

    /// <summary>
    /// Parses stream-json stdout: concatenates <c>agent_response</c> text deltas from
    /// <c>step_update</c> events and reads status, response, error and usage from the <c>result</c> event.
    /// </summary>
    public static StreamJsonOutcome ParseStreamJsonOutput(string standardOutput)
    {
        // Blank output is reported as a failure with empty text and no error message.
        if (string.IsNullOrWhiteSpace(standardOutput)) return new StreamJsonOutcome(false, string.Empty, null, null);

        var deltaBuilder = new StringBuilder();
        string? resultText = null;
        string? error = null;
        bool? resultSuccess = null;
        ChatUsage? usage = null;

        foreach (var rawLine in standardOutput.Split('\n'))
        {
            var line = rawLine.Trim();
            // Only lines starting with '{' are parsed. Other text, and lines that fail as JSON,
            // are skipped rather than failing the whole parse.
            if (line.Length == 0 || line[0] != '{') continue;
            JsonObject? obj;
            try { obj = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { continue; }
            if (obj is null) continue;

            var type = (string?)obj["event"];
            if (string.Equals(type, "step_update", StringComparison.OrdinalIgnoreCase))
            {
                var step = obj["step_update"] as JsonObject;
                if (step is not null && string.Equals((string?)step["step_type"], "agent_response",
                        StringComparison.OrdinalIgnoreCase))
                {
                    var delta = (string?)step["text_delta"];
                    if (!string.IsNullOrEmpty(delta)) deltaBuilder.Append(delta);
                }
                continue;
            }

            if (string.Equals(type, "result", StringComparison.OrdinalIgnoreCase))
            {
                var resultObj = obj["result"] as JsonObject;
                if (resultObj is null) continue;
                var status = (string?)resultObj["status"];
                // Each result event overwrites status, text, error and usage, so when there are
                // several, the last one wins. Any status other than SUCCESS counts as failure.
                resultSuccess = string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase);
                resultText = (string?)resultObj["response"];
                error = (string?)resultObj["error"];
                usage = ReadUsageObject(resultObj["usage"] as JsonObject);
            }
        }

        // The result response is authoritative when present; fall back to concatenated text_delta frames.
        var text = !string.IsNullOrWhiteSpace(resultText)
            ? resultText!.Trim()
            : deltaBuilder.ToString().Trim();

        // With no result event, success just means some text was collected. With one, its status
        // decides, whatever the text.
        var success = resultSuccess ?? text.Length > 0;
        return new StreamJsonOutcome(success, text, usage, error);
    }

    /// <summary>Maps agy per-request usage (<c>input_tokens</c> / <c>output_tokens</c> / <c>cache_read_tokens</c>) to Swarm usage buckets.</summary>
    public static ChatUsage? ReadUsageObject(JsonObject? usage)
    {
        // Both input and output counts must be valid, or no usage is reported at all. A missing or
        // invalid cache count becomes 0: {"input_tokens":10,"output_tokens":5} gives 10 in, 5 out,
        // 0 cached.
        if (usage is null) return null;
        var inputTokens = ReadNonNegativeInt(usage["input_tokens"]);
        var outputTokens = ReadNonNegativeInt(usage["output_tokens"]);
        var cacheReadTokens = ReadNonNegativeInt(usage["cache_read_tokens"]);
        if (inputTokens is null || outputTokens is null) return null;
        return new ChatUsage(inputTokens.Value, outputTokens.Value)
        {
            CachedInputTokens = cacheReadTokens ?? 0
        };
    }

    /// <summary>
    /// Tries int, then long, and accepts only 0 through int.MaxValue. A negative, larger,
    /// fractional or otherwise unreadable value gives null.
    /// </summary>
    private static int? ReadNonNegativeInt(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<int>(out var intValue) && intValue >= 0) return intValue;
        if (value.TryGetValue<long>(out var longValue) && longValue is >= 0 and <= int.MaxValue)
            return (int)longValue;
        return null;
    }
}
