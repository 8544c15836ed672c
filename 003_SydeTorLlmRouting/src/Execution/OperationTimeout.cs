/*
 * Time limits for the router's own operations. OperationTimeout.Begin hands out a lease whose
 * token is cancelled when the limit passes; a step that sees the token fire reports an
 * OperationTimeoutException naming the operation and its target. TimeoutCancellation bounds a
 * piece of external work by its own limit and, when the caller set one, by the caller's deadline,
 * whichever comes first.
 */
namespace SydeTor.LlmRouting.Execution;

/// <summary>What a timed operation was waiting on.</summary>
public enum TimeoutSource
{
    Reasoning,
    Network,
    Other
}

public sealed class OperationTimeoutException : TimeoutException
{
    public OperationTimeoutException(string operation, string target, TimeoutSource source, TimeSpan limit, Exception? innerException = null)
        : base(limit > TimeSpan.Zero
            ? $"The {operation} step for {target} did not finish within {limit.TotalSeconds:0} seconds."
            : $"The {operation} step for {target} ran out of time.", innerException)
    {
        Operation = operation;
        Target = target;
        TimeoutSource = source;
        Limit = limit;
    }

    public string Operation { get; }
    public string Target { get; }
    public TimeoutSource TimeoutSource { get; }
    public TimeSpan Limit { get; }
}

public static class OperationTimeout
{
    /// <summary>Starts a lease that cancels its token after <paramref name="timeoutSeconds"/>; zero or less means no limit.</summary>
    public static TimeoutLease Begin(int timeoutSeconds, string operation, string target, TimeoutSource source)
        => new(timeoutSeconds > 0 ? TimeSpan.FromSeconds(timeoutSeconds) : Timeout.InfiniteTimeSpan, operation, target, source);

    public sealed class TimeoutLease : IDisposable
    {
        private readonly CancellationTokenSource _cts;

        internal TimeoutLease(TimeSpan limit, string operation, string target, TimeoutSource source)
            => _cts = limit == Timeout.InfiniteTimeSpan ? new CancellationTokenSource() : new CancellationTokenSource(limit);

        /// <summary>Cancelled when the limit passes.</summary>
        public CancellationToken Cancellation => _cts.Token;

        /// <summary>The same token as <see cref="Cancellation"/>.</summary>
        public CancellationToken Token => _cts.Token;

        public void Dispose() => _cts.Dispose();
    }
}

public static class TimeoutCancellation
{
    /// <summary>A token for work that may take at most <paramref name="limit"/> and must end by <paramref name="deadline"/> when one is set.</summary>
    public static Scope ForRemainingExternalWork(TimeSpan limit, DateTimeOffset? deadline)
    {
        var effective = limit;
        if (deadline is { } end)
        {
            var remaining = end - DateTimeOffset.UtcNow;
            if (remaining < effective) effective = remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }

        return new Scope(new CancellationTokenSource(effective));
    }

    public sealed class Scope(CancellationTokenSource source) : IDisposable
    {
        public CancellationToken Token => source.Token;

        public void Dispose() => source.Dispose();
    }
}
