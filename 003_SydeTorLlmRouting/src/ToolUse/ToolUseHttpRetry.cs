/*
 * Sends one tool-use HTTP proposal repeatedly within two limits: an attempt count and a cumulative
 * wait budget, whose values ResolvePolicy picks per request. Each pass builds a fresh request,
 * sends it, and on a retryable transport error or status computes a jittered exponential backoff,
 * possibly raised by a server Retry-After hint. It waits only if the running total still fits the
 * budget. When a wait does not fit, a transport failure is rethrown and a retryable response is
 * returned as is, so the caller sees the last real outcome.
 */
namespace SydeTor.LlmRouting.ToolUse;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Bounded, additive transient resilience for HTTP tool-use adapters.
///
/// This is deliberately not a second runtime model. Callers provide a
/// factory for one complete request schema and attempt budget, while the
/// adapter keeps its native catalog, headers, cancellation, and parsing.
/// A valid authoritative <c>Retry-After</c> can delay the SAME proposal
/// before the router's next-provider walk starts.
/// </summary>
public static class ToolUseHttpRetry
{
    /// <summary>
    /// Matches the follow-up policy's allowance; the public overload raises zero or negative values
    /// to one.
    /// </summary>
    public const int DefaultMaxAttempts = 4;

    /// <summary>
    /// Retries are lane-bound, so they stay inside the caller's local lane lease.
    /// Four attempts can otherwise add tens of seconds of idle-lane time under
    /// back-pressure; a finite budget keeps the original fail-closed authority.
    /// </summary>
    public static readonly TimeSpan DefaultTotalWaitBudget =
        TimeSpan.FromSeconds(20);

    /// <summary>
    /// Caps only the locally computed backoff; a server-advised delay is bounded by maxRetryAfter
    /// and the wait budget instead.
    /// </summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    public static ToolUseHttpRetryPolicy ResolvePolicy(
        ChatToolUseRequest request,
        int? configuredMaxAttempts = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (LlmRouter.HasBoundedPhysicalTransport
            || request.RequireInertTextTransport)
        {
            return ToolUseHttpRetryPolicy.SingleShot;
        }

        // A turn counts as a follow-up when it continues a prior response or already holds
        // assistant or tool messages.
        var warmFollowUp = !string.IsNullOrWhiteSpace(request.PreviousResponseId)
            || request.Messages.Any(static m =>
                m.Role is ChatRole.Assistant or ChatRole.Tool);
        var policy = warmFollowUp
            ? ToolUseHttpRetryPolicy.WarmFollowUp
            : ToolUseHttpRetryPolicy.ColdTurn;

        // A configured count can only lower the allowance and is clamped to at least one.
        // Configured 10 on a cold turn gives 2. Configured 0 gives 1, which means the single-shot
        // policy with the follow-up flag kept. Configured 3 on a follow-up gives 3 attempts and
        // keeps the 20-second budget.
        return configuredMaxAttempts is not { } configured
            ? policy
            : Math.Max(1, Math.Min(configured, policy.MaxAttempts)) is var attempts
                && attempts == 1
                ? ToolUseHttpRetryPolicy.SingleShot with
                {
                    IsFollowUpTurn = warmFollowUp,
                }
                : policy with { MaxAttempts = attempts };
    }

    /// <summary>
    /// 408, 429 and every 5xx status are retried; every other status is returned at once.
    /// </summary>
    public static bool IsRetryable(HttpStatusCode status)
        => status == HttpStatusCode.RequestTimeout
            || status == HttpStatusCode.TooManyRequests
            || (int)status >= 500 && (int)status <= 599;

    /// <summary>
    /// Name-resolution, connection and TLS-connection failures are treated as permanent; every
    /// other HttpRequestError category, unknown included, is retried.
    /// </summary>
    public static bool IsRetryableTransport(HttpRequestException ex)
        => ex.HttpRequestError
            is not HttpRequestError.NameResolutionError
                and not HttpRequestError.ConnectionError
                and not HttpRequestError.SecureConnectionError;

    public static Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        Func<HttpRequestMessage> createRequest,
        HttpCompletionOption completion,
        ILogger? logger,
        string providerName,
        CancellationToken ct,
        int maxAttempts = DefaultMaxAttempts,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? totalWaitBudget = null,
        TimeSpan? maxRetryAfter = null)
        => SendAsync(
            http,
            createRequest,
            completion,
            logger,
            providerName,
            ct,
            new ToolUseHttpRetryBudget(Math.Max(1, maxAttempts)),
            delay,
            totalWaitBudget,
            maxRetryAfter);

    internal static async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        Func<HttpRequestMessage> createRequest,
        HttpCompletionOption completion,
        ILogger? logger,
        string providerName,
        CancellationToken ct,
        ToolUseHttpRetryBudget attempts,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? totalWaitBudget = null,
        TimeSpan? maxRetryAfter = null)
    {
        var waitBudget = totalWaitBudget ?? DefaultTotalWaitBudget;
        var waited = TimeSpan.Zero;
        while (true)
        {
            // Checked before every attempt, and the waits also observe the token, so cancellation
            // ends the loop with an exception rather than a response.
            ct.ThrowIfCancellationRequested();
            attempts.StartAttempt();
            // Read after StartAttempt, so the first send uses 1 and its backoff base is one
            // second.
            var attempt = attempts.BackoffAttempt;

            HttpResponseMessage response;
            // Only HttpRequestException is caught, and only while another attempt remains; other
            // exceptions and permanent or final failures propagate unchanged.
            try
            {
                // Built per attempt because an HttpRequestMessage cannot be sent twice; it is
                // disposed as soon as the send returns.
                using var request = createRequest();
                response = await http.SendAsync(request, completion, ct)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
                when (attempts.CanAttempt && IsRetryableTransport(ex))
            {
                if (!Fits(
                        waited,
                        Backoff(attempt, retryAfter: null),
                        waitBudget,
                        out var wait))
                {
                    throw;
                }

                logger?.Log(
                    LogLevel.Warning,
                    "Router: {p} transport failed before a defensible tool-use response; bounded retry in {delay}ms ({ex})",
                    providerName,
                    (int)wait.TotalMilliseconds,
                    ex.Message);
                waited += wait;
                if (delay is null)
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
                else
                {
                    await delay(wait, ct).ConfigureAwait(false);
                }

                continue;
            }

            // A non-retryable status, or any status on the last allowed attempt, falls through and
            // is returned.
            if (attempts.CanAttempt && IsRetryable(response.StatusCode))
            {
                var authoritativeDelay = ReadRetryAfter(response);
                var localDelay = Backoff(attempt, retryAfter: null);
                // A hint above maxRetryAfter is ignored in favour of local backoff; otherwise the
                // longer of the hint and the backoff wins. A null maxRetryAfter makes the lifted
                // comparison false, so any hint is accepted. On the follow-up policy, a 15-second
                // hint after attempt 1 waits 15s and attempt 2 adds 2–4s. Attempt 3's 4–8s then
                // exceeds the 20s budget, so that response is returned.
                var governedDelay = authoritativeDelay is { } advised
                    ? advised > maxRetryAfter
                        ? localDelay
                        : (advised > localDelay
                            ? advised
                            : localDelay)
                    : localDelay;
                if (!Fits(waited, governedDelay, waitBudget, out var wait))
                {
                    // The wait does not fit the remaining budget; hand the
                    // retryable response back to the caller as it is.
                    return response;
                }

                // Disposed only when retrying; a response that is returned stays owned by the
                // caller.
                response.Dispose();
                logger?.Log(
                    LogLevel.Warning,
                    "Router: {p} returned retryable HTTP {status}; bounded retry {attempt}/{max} in {delay}ms",
                    providerName,
                    (int)response.StatusCode,
                    Math.Min(attempts.Attempts, int.MaxValue),
                    attempts.MaximumAttempts,
                    (int)wait.TotalMilliseconds);
                waited += wait;
                if (delay is null)
                {
                    await Task.Delay(wait, ct).ConfigureAwait(false);
                }
                else
                {
                    await delay(wait, ct).ConfigureAwait(false);
                }

                continue;
            }

            return response;
        }
    }

    private static bool Fits(
        TimeSpan waited,
        TimeSpan proposed,
        TimeSpan budget,
        out TimeSpan wait)
    {
        wait = proposed;
        // The wait is always the proposal; the check is cumulative, so a zero budget rejects any
        // positive wait.
        return waited + proposed <= budget;
    }

    internal static TimeSpan Backoff(
        int attempt,
        TimeSpan? retryAfter)
    {
        // The multiplier lies in [1, 2), so attempt 1 waits 1–2s, attempt 2 waits 2–4s and attempt
        // 3 waits 4–8s. From attempt 5 the result is clamped to 30s.
        var jitter = 1.0 + Random.Shared.NextDouble();
        var delay = TimeSpan.FromSeconds(
            Math.Min(MaxDelay.TotalSeconds, Math.Pow(2, Math.Max(0, attempt - 1)))
            * jitter);
        if (delay > MaxDelay)
        {
            delay = MaxDelay;
        }

        // A positive retryAfter can raise the delay, but never above MaxDelay; a zero, negative or
        // null value leaves the jittered backoff.
        return retryAfter is { } advised && advised > TimeSpan.Zero
            ? advised > MaxDelay
                ? MaxDelay
                : advised > delay ? advised : delay
            : delay;
    }

    internal static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null)
        {
            // Read only when the standard header is absent; its first value is parsed with
            // current-culture rules and must be positive.
            if (response.Headers.TryGetValues("retry-after-ms", out var values)
                && double.TryParse(values.FirstOrDefault(), out var ms)
                && ms > 0)
            {
                return TimeSpan.FromMilliseconds(ms);
            }

            return null;
        }

        if (retryAfter.Delta is { } delta)
        {
            return delta;
        }

        if (retryAfter.Date is { } date)
        {
            // A date already in the past yields no hint.
            var diff = date - DateTimeOffset.UtcNow;
            return diff > TimeSpan.Zero ? diff : null;
        }

        return null;
    }
}

/// <summary>
/// Mutable only inside one bounded send operation. It advances once
/// per provider wire send, without owning conversation, queue, or role state.
/// </summary>
internal sealed class ToolUseHttpRetryBudget
{
    public ToolUseHttpRetryBudget(long maximumAttempts)
    {
        MaximumAttempts = Math.Max(1, maximumAttempts);
    }

    public long MaximumAttempts { get; }
    public long Attempts { get; private set; }
    public TimeSpan Waited { get; set; }
    /// <summary>
    /// Tested after StartAttempt, so true means one more send is allowed. With a limit of 2,
    /// Attempts is 1 after the first send and a retry is permitted.
    /// </summary>
    public bool CanAttempt => Attempts < MaximumAttempts;
    public int BackoffAttempt =>
        (int)Math.Min(Attempts, int.MaxValue);

    /// <summary>
    /// The send loop continues only when CanAttempt was true, so a retry never reaches this throw.
    /// </summary>
    public void StartAttempt()
    {
        if (!CanAttempt)
        {
            throw new InvalidOperationException(
                "The provider retry allowance is exhausted.");
        }

        Attempts++;
    }
}
