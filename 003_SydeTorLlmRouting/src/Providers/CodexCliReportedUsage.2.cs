/*
 * Turns Codex CLI JSON-lines output into a ChatUsage, taking token counts only from the single
 * "turn.completed" event. Lines of any other type are skipped. A second completed turn, an
 * unparsable line, or a missing, negative or out-of-range count discards everything and returns
 * null, never a partial figure.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Reads prompt-cache attribution only from a verified Codex turn summary.
/// A malformed, missing, or contradictory report yields no usage.
/// </summary>
internal static class CodexCliReportedUsage
{
    internal static ChatUsage? Read(string? jsonl)
    {
        if (string.IsNullOrWhiteSpace(jsonl)) return null;
        ChatUsage? usage = null;
        using var reader = new StringReader(jsonl);
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("type", out var kind)
                    || kind.ValueKind != JsonValueKind.String
                    || kind.GetString() != "turn.completed") continue;
                // A non-null usage here means a second "turn.completed" line, which makes the
                // report contradictory. The sum is widened to long so that, say, 2,000,000,000
                // input plus 200,000,000 output is rejected instead of wrapping.
                if (usage is not null
                    || !root.TryGetProperty("usage", out var report)
                    || report.ValueKind != JsonValueKind.Object
                    || !Count(report, "input_tokens", out var input)
                    || !Count(report, "output_tokens", out var output)
                    || (long)input + output > int.MaxValue) return null;
                var cached = 0;
                // The cached count is optional and stays 0 when absent, but a present field that
                // fails Count voids the report.
                if (report.TryGetProperty("cached_input_tokens", out _)
                    && !Count(report, "cached_input_tokens", out cached)) return null;
                // Cached tokens are a subset of the input, so a larger cached count is
                // contradictory.
                if (cached > input) return null;
                usage = new ChatUsage(input, output) { CachedInputTokens = cached };
            }
            catch (JsonException)
            {
                // One malformed line voids the whole report, even after a valid summary has been
                // read.
                return null;
            }
        }
        return usage;
    }

    /// <summary>
    /// True only for a JSON number that fits Int32 and is non-negative; 1.5 or 3000000000 fail
    /// TryGetInt32.
    /// </summary>
    private static bool Count(JsonElement usage, string name, out int count)
    {
        count = 0;
        return usage.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out count)
            && count >= 0;
    }
}
