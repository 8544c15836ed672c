/*
 * Sorts a provider failure into an LlmFailureCategory so routing can decide between retrying,
 * falling back and stopping. An exception that already carries a category keeps it; otherwise the
 * HTTP status decides (also when it only appears as "HTTP 429" in the message), and the message
 * text settles what the status leaves open, such as a quota or a context-length rejection.
 */
using System.Net;
using System.Text.RegularExpressions;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

public static partial class LlmErrorPolicy
{
    /// <summary>
    /// Walks the exception and its inner exceptions from the outside in, and the first layer that
    /// matches a case decides. For example, an exception wrapping a TimeoutException gives Timeout,
    /// and a category an LlmProviderHttpException already carries is returned as it is. An
    /// HttpRequestException without a status code matches no case, so the walk moves on to its
    /// inner exception.
    /// </summary>
    public static LlmFailureCategory Classify(Exception? failure)
    {
        for (var current = failure; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case LlmProviderHttpException known:
                    return known.Category;
                case HttpRequestException { StatusCode: { } status } http:
                    return Classify(http.Message, (int)status);
                case TimeoutException:
                    return LlmFailureCategory.Timeout;
                // A cancellation counts as a timeout only when a TimeoutException caused it. A
                // cancellation with no inner exception matches nothing and falls through to the
                // message check below.
                case TaskCanceledException { InnerException: TimeoutException }:
                    return LlmFailureCategory.Timeout;
            }
        }

        // Only the outermost message is read, without a status, but Classify(text) can still find
        // "HTTP nnn" in it. A null failure reads as empty text and ends as ProviderError.
        return Classify(failure?.Message, null);
    }

    public static LlmFailureCategory Classify(string? text, int? status = null)
    {
        text ??= string.Empty;
        // A status the caller passed in is kept. Otherwise the first "HTTP nnn" in the text
        // supplies one, so "call failed: HTTP 503" gives 503.
        status ??= StatusInText().Match(text) is { Success: true } match ? int.Parse(match.Groups[1].Value) : null;
        // The phrases are checked before the status and in this order. A 400 whose text says
        // "context_length_exceeded" becomes ContextOverflow rather than InvalidRequest, and a 429
        // naming "insufficient_quota" becomes QuotaExhausted rather than RateLimit.
        if (Mentions(text, "context_length_exceeded", "context length", "context window", "maximum context", "too many tokens"))
            return LlmFailureCategory.ContextOverflow;
        if (Mentions(text, "insufficient_quota", "quota exceeded", "exceeded your current quota", "billing", "credit balance"))
            return LlmFailureCategory.QuotaExhausted;
        if (Mentions(text, "content_policy", "content policy", "safety", "content_filter"))
            return LlmFailureCategory.ContentPolicy;
        if (Mentions(text, "launch declined", "launch was declined"))
            return LlmFailureCategory.LaunchDeclined;

        // The text-only arms run only when the status is null or maps to no arm above, such as 418
        // or 302.
        return status switch
        {
            (int)HttpStatusCode.Unauthorized or (int)HttpStatusCode.Forbidden => LlmFailureCategory.AuthInvalid,
            (int)HttpStatusCode.TooManyRequests => LlmFailureCategory.RateLimit,
            (int)HttpStatusCode.NotFound => LlmFailureCategory.ModelNotFound,
            (int)HttpStatusCode.RequestTimeout or (int)HttpStatusCode.GatewayTimeout => LlmFailureCategory.Timeout,
            (int)HttpStatusCode.BadRequest or (int)HttpStatusCode.UnprocessableEntity => LlmFailureCategory.InvalidRequest,
            >= 500 => LlmFailureCategory.ProviderError,
            _ when Mentions(text, "rate limit", "rate_limit", "too many requests") => LlmFailureCategory.RateLimit,
            _ when Mentions(text, "invalid api key", "invalid_api_key", "unauthorized", "authentication") => LlmFailureCategory.AuthInvalid,
            _ when Mentions(text, "model not found", "model_not_found", "does not exist") => LlmFailureCategory.ModelNotFound,
            _ when Mentions(text, "timed out", "timeout") => LlmFailureCategory.Timeout,
            _ => LlmFailureCategory.ProviderError
        };
    }

    /// <summary>
    /// This is a case-insensitive substring test, so "safety" also matches inside a longer word.
    /// </summary>
    private static bool Mentions(string text, params string[] phrases)
        => phrases.Any(phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase));

    [GeneratedRegex(@"\bHTTP (\d{3})\b")]
    private static partial Regex StatusInText();
}
