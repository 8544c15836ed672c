/*
 * Thrown by the router when the primary route and its fallback both failed. It keeps every attempt
 * with its category, so callers can tell a context overflow or an authentication failure on the
 * primary from a general outage.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

/// <summary>One route the router tried, and how it failed.</summary>
public sealed record LlmFailoverAttempt(string Provider, string Model, LlmFailureCategory Category, string Error, Exception? Exception = null);

public sealed class LlmFailoverException : InvalidOperationException
{
    public LlmFailoverException(string message, IReadOnlyList<LlmFailoverAttempt> attempts)
        : base(message, attempts.Count > 0 ? attempts[0].Exception : null)
    {
        Attempts = attempts;
    }

    public IReadOnlyList<LlmFailoverAttempt> Attempts { get; }
    public LlmFailoverAttempt? Primary => Attempts.Count > 0 ? Attempts[0] : null;
    public LlmFailoverAttempt? Fallback => Attempts.Count > 1 ? Attempts[^1] : null;
    public LlmFailureCategory? PrimaryCategory => Primary?.Category;
    public LlmFailureCategory? FallbackCategory => Fallback?.Category;
    /// <summary>The primary route's exception, when it threw rather than returned a failure.</summary>
    public Exception? PrimaryError => Primary?.Exception;
}
