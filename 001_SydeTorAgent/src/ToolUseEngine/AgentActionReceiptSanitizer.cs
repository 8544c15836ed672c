/*
 * Produces size-limited copies of tool inputs and results for receipts, with sensitive values
 * masked. JSON is rebuilt node by node: a property whose name looks sensitive is replaced
 * wholesale with the redaction marker, and other string values are scanned for inline bearer
 * tokens and key=value secrets. Text that does not parse as JSON gets only the inline masking.
 * Every output is then cut to a character limit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Creates bounded, secret-safe copies of agent action evidence for diagnostic receipts.</summary>
public static partial class AgentActionReceiptSanitizer
{
    public const string Redacted = "(redacted)";
    private const int DefaultMaximumCharacters = 8000;

    public static string SanitizeInput(JsonObject input, int maximumCharacters = DefaultMaximumCharacters) =>
        Limit(SanitizeNode(input)?.ToJsonString() ?? "{}", maximumCharacters);

    public static string SanitizeResult(string? result, int maximumCharacters = DefaultMaximumCharacters)
    {
        if (string.IsNullOrWhiteSpace(result))
            return string.Empty;

        try
        {
            // Parsing decides the path: valid JSON is sanitized by structure, and a JsonException
            // drops to plain-text masking. A literal null document also falls through to the text
            // path.
            var document = JsonNode.Parse(result);
            if (document is not null)
                return Limit(SanitizeNode(document)?.ToJsonString() ?? string.Empty, maximumCharacters);
        }
        catch (JsonException)
        {
            // Preserve non-JSON evidence below.
        }

        return Limit(MaskInlineSecrets(result), maximumCharacters);
    }

    public static string Summarize(string? safeEvidence, int maximumCharacters = 1000) =>
        string.IsNullOrWhiteSpace(safeEvidence)
            ? string.Empty
            : Limit(Regex.Replace(safeEvidence, @"\s+", " ").Trim(), maximumCharacters);

    private static JsonNode? SanitizeNode(JsonNode? node, string? propertyName = null)
    {
        if (node is null)
            return null;
        // The name check runs before the type switch, so a sensitive key hides a whole nested
        // object or array, not just a string.
        if (propertyName is not null && IsSensitiveName(propertyName))
            return JsonValue.Create(Redacted);

        return node switch
        {
            JsonObject obj => SanitizeObject(obj),
            JsonArray array => SanitizeArray(array),
            JsonValue value => SanitizeValue(value),
            _ => null,
        };
    }

    private static JsonObject SanitizeObject(JsonObject source)
    {
        var output = new JsonObject();
        foreach (var (key, value) in source)
            output[key] = SanitizeNode(value, key);
        return output;
    }

    private static JsonArray SanitizeArray(JsonArray source)
    {
        var output = new JsonArray();
        foreach (var value in source)
            output.Add(SanitizeNode(value));
        return output;
    }

    private static JsonNode? SanitizeValue(JsonValue source)
    {
        if (!source.TryGetValue<string>(out var text))
            return source.DeepClone();
        return JsonValue.Create(MaskInlineSecrets(text));
    }

    private static bool IsSensitiveName(string name)
    {
        // Underscores and hyphens are removed and case is lowered, so api_key, API-KEY and apiKey
        // all normalise to apikey. Bearer and cookie must match the whole name exactly.
        var normalized = name.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
        return normalized.Contains("password", StringComparison.Ordinal)
            || normalized.Contains("secret", StringComparison.Ordinal)
            || normalized.Contains("token", StringComparison.Ordinal)
            || normalized.Contains("apikey", StringComparison.Ordinal)
            || normalized.Contains("credential", StringComparison.Ordinal)
            || normalized.Contains("authorization", StringComparison.Ordinal)
            || normalized is "bearer" or "cookie";
    }

    private static string MaskInlineSecrets(string text)
    {
        var masked = BearerTokenRegex().Replace(text, "Bearer " + Redacted);
        // Only the keyword in group 1 is kept, and the separator and value are replaced, so "token
        // = abc" becomes "token(redacted)".
        return InlineAssignmentRegex().Replace(masked, "${1}" + Redacted);
    }

    private static string Limit(string value, int maximumCharacters)
    {
        if (maximumCharacters <= 0)
            return string.Empty;
        // Over-long text keeps maximumCharacters minus 15 characters and then appends the suffix.
        // For example, a limit of 100 on a 500-character value keeps 85 characters plus "…
        // (truncated)".
        return value.Length <= maximumCharacters
            ? value
            : value[..Math.Max(0, maximumCharacters - 15)] + "… (truncated)";
    }

    [GeneratedRegex(@"(?i)(?<![A-Za-z0-9])(password|secret|token|api[_-]?key|credential|authorization)\s*[:=]\s*([^\s,;]+)")]
    private static partial Regex InlineAssignmentRegex();

    [GeneratedRegex(@"(?i)\bBearer\s+[A-Za-z0-9._~+/-]+=*")]
    private static partial Regex BearerTokenRegex();
}
