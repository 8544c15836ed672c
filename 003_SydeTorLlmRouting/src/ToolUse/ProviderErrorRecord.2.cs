/*
 * Turns an error object from an OpenAI-compatible or Anthropic response into an
 * LlmProviderHttpException. An HTTP status is derived from a numeric code or from known
 * identifiers, and the error is classified through LlmErrorPolicy. The exception message carries
 * only identifiers that pass a character check. Provider message text is used for classification
 * but never copied into the message.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.ToolUse;

/// <summary>Interprets a schema-valid provider error without canonicalising unknown identifiers.</summary>
internal static class ProviderErrorRecord
{
    public static LlmProviderHttpException FromOpenAICompatible(string provider, JsonNode error, string context)
    {
        // The error may be a bare value instead of an object. In that case its text becomes the
        // message and there is no code or type.
        var record = error as JsonObject;
        var code = record?["code"];
        var type = record?["type"];
        var message = record is null ? Text(error) : Text(record["message"]);
        // A numeric code from 400 to 599 wins, then the code as an identifier, then the type. For
        // example, code "rate_limit_exceeded" gives 429.
        var status = HttpStatus(code) ?? StatusForIdentifier(Text(code)) ?? StatusForIdentifier(Text(type));
        return Create(
            provider,
            context,
            status,
            "code=" + Identifier(code) + "; type=" + Identifier(type),
            string.Join(' ', Text(code), Text(type), message));
    }

    public static LlmProviderHttpException FromAnthropic(JsonNode error, string context)
    {
        var record = error as JsonObject;
        var type = record?["type"];
        var status = StatusForIdentifier(Text(type));
        return Create(
            "Claude",
            context,
            status,
            "type=" + Identifier(type),
            string.Join(' ', Text(type), Text(record?["message"])));
    }

    private static LlmProviderHttpException Create(
        string provider,
        string context,
        int? status,
        string identifiers,
        string classificationText)
    {
        // When no status was found, classification runs with null, and the exception then reports
        // 502.
        var category = SydeTor.LlmRouting.Services.LlmErrorPolicy.Classify(classificationText, status);
        return new LlmProviderHttpException(
            $"{provider} {context} reported an error: {identifiers}.",
            (HttpStatusCode)(status ?? 502),
            category);
    }

    private static int? HttpStatus(JsonNode? code)
    {
        if (code is not JsonValue value)
        {
            return null;
        }
        // Accepts a JSON number or digit-only text. NumberStyles.None rejects signs and
        // whitespace, so "429" gives 429 and "200" gives null.
        var numeric = value.TryGetValue(out int number)
            || (value.TryGetValue(out string? text)
                && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number));
        return numeric && number is >= 400 and <= 599 ? number : null;
    }

    private static int? StatusForIdentifier(string identifier) => identifier.ToLowerInvariant() switch
    {
        "invalid_request_error" => 400,
        "authentication_error" or "invalid_api_key" => 401,
        "billing_error" or "insufficient_quota" => 402,
        "permission_error" => 403,
        "not_found_error" or "model_not_found" => 404,
        "request_too_large" => 413,
        "rate_limit_error" or "rate_limit_exceeded" => 429,
        "api_error" or "server_error" => 500,
        "timeout_error" => 504,
        "overloaded_error" => 529,
        _ => null
    };

    /// <summary>
    /// Objects, arrays and missing nodes all give an empty string, which maps to no status.
    /// </summary>
    private static string Text(JsonNode? value) => value is JsonValue item ? item.ToString() : string.Empty;

    /// <summary>
    /// Returns the text only if it is 1–100 characters of ASCII letters, digits, '-', '.' or '_'.
    /// Otherwise it returns "unknown", which keeps arbitrary provider text out of the message.
    /// </summary>
    private static string Identifier(JsonNode? value)
    {
        var text = Text(value);
        return text.Length is > 0 and <= 100
            && text.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_')
                ? text
                : "unknown";
    }
}
