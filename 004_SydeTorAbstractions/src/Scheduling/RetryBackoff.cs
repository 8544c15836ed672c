/*
 * Computes doubling retry delays capped at a maximum, and decides whether a failed job has waited
 * long enough to run again.
 */
namespace SydeTor.Abstractions.Scheduling;

/// <summary>Stateless exponential-delay policy for durable scheduled retries.</summary>
public static class RetryBackoff
{
    /// <summary>Whether a failed retry should wait for the next durable scheduler wake.</summary>
    public static bool IsDue(int attempt, DateTime? lastAttemptAt, DateTime now,
        TimeSpan initialDelay, TimeSpan maximumDelay) =>
        attempt <= 0 || lastAttemptAt is not { } previous || now - previous >= Delay(attempt, initialDelay, maximumDelay);

    /// <summary>Delay before retrying a supplied positive failed-attempt count.</summary>
    public static TimeSpan Delay(int attempt, TimeSpan initialDelay, TimeSpan maximumDelay)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attempt);
        if (initialDelay <= TimeSpan.Zero || maximumDelay < initialDelay)
            throw new ArgumentOutOfRangeException(nameof(initialDelay));
        long delay = initialDelay.Ticks;
        // Doubles from the initial delay once per attempt after the first, clamping to the maximum
        // instead of doubling past half of it so the tick count cannot overflow; with 1s initial
        // and 10s maximum, attempts 1 to 5 give 1s, 2s, 4s, 8s, 10s.
        for (int remaining = attempt - 1; remaining > 0 && delay < maximumDelay.Ticks; remaining--)
            delay = delay > maximumDelay.Ticks / 2 ? maximumDelay.Ticks : delay * 2;
        return TimeSpan.FromTicks(delay);
    }
}
