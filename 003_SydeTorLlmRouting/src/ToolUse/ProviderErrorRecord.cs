/*
 * Turns an error object from an OpenAI-compatible or Anthropic response into an
 * LlmProviderHttpException with a status code and a category from LlmErrorPolicy.Classify. Both
 * entry points read code, type and message as scalar text and work out a status. They then pass
 * Create a short identifier summary for the exception message and a longer text for
 * classification. The provider's raw message text only reaches classification, never the exception
 * message.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.ToolUse;

internal static class ProviderErrorRecord
{
    public static LlmProviderHttpException FromOpenAICompatible(
        string provider,
        JsonNode? error,
        string context)
    {
        var obj = error as JsonObject;
        var rawCode = obj?["code"];
        var rawType = obj?["type"];
        // A non-object error, such as a bare string, is used as the message itself.
        var message = obj is null ? Text(error) : Text(obj["message"]);
        // A numeric code in 400–599 wins, then a known code identifier, then a known type; code
        // "429" gives 429, and code "rate_limit_exceeded" with no number maps to 429 through the
        // table.
        var status = HttpStatus(rawCode) ?? StatusForIdentifier(Text(rawCode)) ?? StatusForIdentifier(Text(rawType));
        return Create(
            provider,
            context,
            status,
            $"code={Identifier(rawCode)}; type={Identifier(rawType)}",
            string.Join(' ', [Text(rawCode), Text(rawType), message]));
    }

    public static LlmProviderHttpException FromAnthropic(JsonNode? error, string context)
    {
        var obj = error as JsonObject;
        var rawType = obj?["type"];
        var status = StatusForIdentifier(Text(rawType));
        return Create(
            "Claude",
            context,
            status,
            $"type={Identifier(rawType)}",
            string.Join(' ', [Text(rawType), Text(obj?["message"])]));
    }

    private static LlmProviderHttpException Create(
        string provider,
        string context,
        int? status,
        string identifiers,
        string classificationText)
    {
        var category = LlmErrorPolicy.Classify(classificationText, status);
        var message = $"{provider} {context} reported an error: {identifiers}.";
        // The exception takes no status of its own, so the status rides on the inner exception.
        return new LlmProviderHttpException(
            category,
            message,
            new HttpRequestException(message, null, (System.Net.HttpStatusCode)(status ?? 502)));
    }

    private static int? HttpStatus(JsonNode? code)
    {
        if (code is not JsonValue value) return null;
        int parsed;
        if (value.TryGetValue<int>(out parsed) ||
            (value.TryGetValue<string>(out var text) &&
             int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)))
        {
            // Codes outside 400–599 are dropped so an identifier lookup can supply the status;
            // NumberStyles.None rejects signs, spaces and decimals.
            return parsed is >= 400 and <= 599 ? parsed : null;
        }
        return null;
    }

    private static int? StatusForIdentifier(string identifier)
        => identifier.ToLowerInvariant() switch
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

    private static string Text(JsonNode? value)
        => value is JsonValue scalar ? scalar.ToString() : string.Empty;

    /// <summary>
    /// Only 1–100 characters of ASCII letters, digits, '-', '.' or '_' pass into the exception
    /// message; anything else, including objects or arrays, reads as "unknown".
    /// </summary>
    private static string Identifier(JsonNode? value)
    {
        var text = Text(value);
        return text.Length > 0 && text.Length <= 100 &&
               text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
            ? text
            : "unknown";
    }
}
