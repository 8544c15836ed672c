/*
 * What happened on a route's recent calls: the last outcome, how many calls in a row failed and,
 * while its circuit is open, until when it rests.
 */
namespace SydeTor.Abstractions.LlmRouting;

public enum ModelCallOutcome
{
    Success,
    Failure,
    Timeout,
    RateLimited,
    Cancelled
}

public sealed record ModelResilienceHealth(
    ModelCallOutcome? LastCallOutcome,
    int ConsecutiveFailures = 0,
    DateTime? OpenUntilUtc = null,
    string? LastError = null);
