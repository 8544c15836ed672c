using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace SydeTor.LlmRouting.ToolUse;

/// <summary>
/// Retry policy for the tool-use HTTP transport, shared by every tool-use provider.
/// Transient upstream failures (429 not-available / rate-limited, 408 request-timeout, 5xx,
/// connection resets, timeouts) are retried with bounded exponential backoff + jitter; a
/// <c>Retry-After</c> header or <c>retry-after-ms</c> header is honored as the floor. The
/// <b>total</b> wait across retries is capped (<see cref="DefaultTotalWaitBudget"/>) so a dead
/// upstream fails fast instead of hanging. An exhausted retry <i>returns</i> the final failing
/// response rather than throwing, so callers keep their existing <c>!IsSuccessStatusCode</c>
/// error shaping. Non-retryable responses return immediately (no retry loop, no added latency).
/// </summary>
public static class ToolUseHttpRetry
{
    /// <summary>Default bound on total sleep across retries for one logical request.</summary>
    public static readonly TimeSpan DefaultTotalWaitBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// This counts total sends including the first, so at most three retries.
    /// </summary>
    public const int DefaultMaxAttempts = 4;

    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    /// <summary>Whether an HTTP status is an upstream-transient condition worth retrying.</summary>
    public static bool IsRetryable(HttpStatusCode status) => status switch
    {
        HttpStatusCode.TooManyRequests   // 429: rate limit / "model not available"
        or HttpStatusCode.RequestTimeout // 408
        => true,
        _ => (int)status is >= 500 and <= 599,
    };

    /// <summary>
    /// Whether a transport-level exception is transient (retryable) rather than a hard client
    /// error. A name-resolution failure, a refused connection and a secure-connection failure
    /// are treated as <b>permanent</b> (typically a misconfigured base URL). Retrying those just
    /// stalls the caller on the full backoff budget, so they fail fast. Any other transport
    /// fault stays retryable.
    /// </summary>
    public static bool IsRetryableTransport(HttpRequestException ex)
        => ex.HttpRequestError is not (
            HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError
            or HttpRequestError.SecureConnectionError);

    /// <summary>
    /// Sends (a fresh request per attempt via <paramref name="createRequest"/>), retrying
    /// transient failures with bounded backoff. Returns the first non-retryable response, or
    /// the final failing response once retries are exhausted / the wait budget would overflow.
    /// The caller owns and disposes the returned response.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        Func<HttpRequestMessage> createRequest,
        HttpCompletionOption completion,
        ILogger? logger,
        string providerName,
        CancellationToken ct,
        int maxAttempts = DefaultMaxAttempts,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? totalWaitBudget = null)
    {
        // The delay delegate lets the sleep be replaced, for example so tests can avoid real
        // waits. Cancellation passes through to it.
        var sleep = delay ?? Task.Delay;
        var budget = totalWaitBudget ?? DefaultTotalWaitBudget;
        var spent = TimeSpan.Zero;

        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage? response;
            HttpRequestException? transport = null;
            try
            {
                // A fresh request is built for every attempt because an HttpRequestMessage cannot
                // be sent twice. Cancellation and any transport error not matched by the filter
                // propagate to the caller without a retry.
                response = await http.SendAsync(createRequest(), completion, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (IsRetryableTransport(ex)
                && ex.HttpRequestError != HttpRequestError.NameResolutionError)
            {
                transport = ex;
                response = null;
            }

            if (response is not null)
            {
                if (!IsRetryable(response.StatusCode) || attempt >= maxAttempts)
                    return response;

                // Example: on attempt 2 the base is 2s, and jitter makes it 2 to 4s. A Retry-After
                // of 5s raises that to 5s. A Retry-After of 45s is cut to 30s.
                var wait = Backoff(attempt, ReadRetryAfter(response));
                // The budget is checked before sleeping, so the total sleep never exceeds it. With
                // the 20s default and no server hint, the worst case of 2+4+8 = 14s fits. A large
                // Retry-After can end the loop early and return the current failing response.
                if (!Fits(spent, wait, budget, out var capped))
                {
                    logger?.LogWarning(
                        "tool-use: {Provider} returned {Status}; retry budget ({Budget}s) exhausted after {Spent}s, failing fast.",
                        providerName, (int)response.StatusCode, budget.TotalSeconds, spent.TotalSeconds);
                    return response;
                }

                logger?.LogWarning(
                    "tool-use: {Provider} returned {Status} (attempt {Attempt}/{Max}, retryAfter={RetryAfter}); retrying in {Wait}s.",
                    providerName, (int)response.StatusCode, attempt, maxAttempts,
                    ReadRetryAfter(response), capped.TotalSeconds);
                // Dispose the discarded response before sleeping so its connection is released
                // during the wait. Returned responses are never disposed here because the caller
                // owns them.
                response.Dispose();
                await sleep(capped, ct).ConfigureAwait(false);
                // Only sleep time counts against the budget. Time spent waiting on the requests
                // themselves does not.
                spent += capped;
                continue;
            }

            // Reaching here means the catch ran, so transport is non-null. On the last attempt the
            // original exception is rethrown instead of a response being returned.
            if (attempt >= maxAttempts)
                throw transport!;

            var waitT = Backoff(attempt, null);
            if (!Fits(spent, waitT, budget, out var cappedT))
                throw transport!;

            logger?.LogWarning(
                transport,
                "tool-use: {Provider} transport error (attempt {Attempt}/{Max}: {ErrorKind}); {ExceptionType}: {Message}; retrying in {Wait}s.",
                providerName, attempt, maxAttempts, transport!.HttpRequestError, transport.GetType().Name, transport.Message, cappedT.TotalSeconds);
            await sleep(cappedT, ct).ConfigureAwait(false);
            spent += cappedT;
        }
    }

    /// <summary>
    /// Whether a proposed wait fits inside the total-wait budget. The proposed wait is handed
    /// back through <paramref name="wait"/>.
    /// </summary>
    private static bool Fits(TimeSpan waited, TimeSpan proposed, TimeSpan budget, out TimeSpan wait)
    {
        wait = proposed; // unused on the do-not-retry / throw path
        return waited + proposed <= budget;
    }

    /// <summary>
    /// Exponential backoff with full jitter, floored by an honored <c>Retry-After</c> value and
    /// capped at <see cref="MaxDelay"/>.
    /// </summary>
    internal static TimeSpan Backoff(int attempt, TimeSpan? retryAfter)
    {
        // The base doubles per attempt and is capped at 30s: attempt 1 gives 1s and attempt 6
        // gives min(30, 32) = 30s. Attempts below 1 are treated as 1.
        var exp = Math.Min(MaxDelay.TotalSeconds, Math.Pow(2, Math.Max(0, attempt - 1)));
        var jitter = 1.0 + Random.Shared.NextDouble(); // [1,2)
        var delay = TimeSpan.FromSeconds(exp * jitter);
        // Jitter can double the capped base to as much as 60s, so the product is capped again.
        if (delay > MaxDelay) delay = MaxDelay;

        // A zero or negative hint is ignored and the jittered delay is used.
        if (retryAfter is { } ra && ra > TimeSpan.Zero)
        {
            // Honor the server's hint as a floor, but never wait absurdly long.
            return ra > MaxDelay ? MaxDelay : (ra > delay ? ra : delay);
        }

        return delay;
    }

    /// <summary>
    /// Reads a server-suggested wait from either the standard <c>Retry-After</c> header
    /// (delta-seconds or HTTP-date) or, when that header is absent, a <c>retry-after-ms</c> header.
    /// </summary>
    internal static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var headers = response.Headers;

        var ra = headers.RetryAfter;
        if (ra is not null)
        {
            if (ra.Delta is { } delta) return delta;
            if (ra.Date is { } date)
            {
                var dt = date - DateTimeOffset.UtcNow;
                // An HTTP-date already in the past yields null, so the computed backoff applies.
                // Because Retry-After was present, retry-after-ms is not consulted in this case.
                return dt > TimeSpan.Zero ? dt : null;
            }

            // A Retry-After header that holds neither delta nor date still shadows retry-after-ms.
            return null;
        }

        // Only the first value is read. A missing or unparsable value, zero or a negative number
        // yields null. double.TryParse uses the current culture here.
        if (headers.TryGetValues("retry-after-ms", out var msVals)
            && double.TryParse(msVals.FirstOrDefault(), out var ms)
            && ms > 0)
        {
            return TimeSpan.FromMilliseconds(ms);
        }

        return null;
    }
}
