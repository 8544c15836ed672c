/*
 * Checks a newline-delimited stream of JSON chunks, joins each chunk's message.content text in
 * arrival order, and returns the lowercase hex SHA-256 of that joined text as UTF-8. It returns
 * null if any line breaks the expected shape, the bytes are not valid UTF-8, or the stream never
 * ends with a done chunk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Provider-neutral identity for contractual coding responses. It intentionally
/// hashes character content only, not transport framing, message order, fragments,
/// envelope fields, newline style, or Unicode normalization.
/// </summary>
public static class DirectTextResponseContentIdentity
{
    public static string? Compute(byte[] bytes)
    {
        try
        {
            // The decoder throws on invalid bytes, so malformed UTF-8 reaches the catch below and
            // yields null instead of being replaced silently.
            var text = new UTF8Encoding(false, true).GetString(bytes);
            var content = new StringBuilder();
            var done = false;
            // Blank lines are skipped, so "\n\n" between chunks is harmless.
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // A non-empty line after a chunk with done true rejects the whole stream.
                if (done) return null;
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Duplicate message, done or content names are rejected because TryGetProperty
                // would otherwise pick one of them silently. Other extra fields are allowed.
                if (root.ValueKind != JsonValueKind.Object ||
                    root.EnumerateObject().Count(p => p.Name == "message") != 1 ||
                    root.EnumerateObject().Count(p => p.Name == "done") != 1 ||
                    !root.TryGetProperty("message", out var message) ||
                    message.ValueKind != JsonValueKind.Object ||
                    message.EnumerateObject().Count(p => p.Name == "content") != 1 ||
                    !message.TryGetProperty("content", out var fragment) ||
                    fragment.ValueKind != JsonValueKind.String)
                    return null;
                var donePropertyKind = root.GetProperty("done").ValueKind;
                if (donePropertyKind is not (JsonValueKind.True or JsonValueKind.False))
                    return null;
                content.Append(fragment.GetString());
                // Only the last chunk's flag counts. Example: content "a" with done false, then
                // content "b" with done true, hashes "ab".
                done = root.GetProperty("done").GetBoolean();
            }
            // Empty or all-blank input never sets done, so it yields null.
            return done
                ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content.ToString())))
                : null;
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException)
        {
            return null;
        }
    }
}
