/*
 * Extracts token usage from the newline-delimited JSON events a coding command-line tool writes
 * for one reply. Read skips blank lines and events whose type is not turn.completed. It accepts
 * exactly one completed event whose usage object passes the Count checks. Any unparsable line,
 * duplicate event, missing field or out-of-range count makes the whole result null rather than a
 * partial figure.
 */
using System.IO;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

internal static class CodexCliReportedUsage
{
    /// <summary>
    /// Returns null for blank input, for input with no turn.completed event, and for any rejected
    /// line; otherwise it returns the single usage found.
    /// </summary>
    internal static ChatUsage? Read(string jsonl)
    {
        if (string.IsNullOrWhiteSpace(jsonl))
            return null;

        // Holds the one accepted usage, so a second turn.completed line finds it non-null and
        // rejects the whole input.
        ChatUsage? reported = null;
        using var reader = new StringReader(jsonl);
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("type", out var type) ||
                    type.ValueKind != JsonValueKind.String ||
                    type.GetString() != "turn.completed")
                    continue;

                // One CLI event is one chat reply. Duplicates make the source ambiguous.
                if (reported is not null ||
                    !root.TryGetProperty("usage", out var usage) ||
                    usage.ValueKind != JsonValueKind.Object ||
                    !Count(usage, "input_tokens", out var input) ||
                    !Count(usage, "output_tokens", out var output) ||
                    (long)input + output > int.MaxValue)
                    return null;

                // Cached tokens are optional and default to 0, but if present they must be a valid
                // count no larger than input; for example, input 100 with cached 120 returns null.
                var cached = 0;
                if (usage.TryGetProperty("cached_input_tokens", out var cachedInput) &&
                    !Count(usage, "cached_input_tokens", out cached))
                    return null;
                if (cached > input)
                    return null;

                // Reached only when input plus output fits in an int; the sum is checked as a
                // long, so 2,000,000,000 plus 200,000,000 returns null instead of wrapping.
                reported = new ChatUsage(input, output) { CachedInputTokens = cached };
            }
            catch (JsonException)
            {
                // Unreadable lines make the reported usage unknown. Unknown is not zero.
                return null;
            }
        }
        return reported;
    }

    private static bool Count(JsonElement usage, string name, out int count)
    {
        // Reset first so the out value is assigned even when TryGetProperty fails and the rest is
        // short-circuited.
        count = 0;
        // True only for a JSON number that fits in Int32 and is not negative, so 1.5, -1 or a
        // quoted number all fail.
        return usage.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out count) &&
               count >= 0;
    }
}
