/*
 * Counts in-flight calls per provider and model: Begin returns a handle whose Dispose ends the
 * count, WaitForUserWaitingQuietAsync lets other work hold back while user-waiting calls run, and
 * Snapshot reads the averages.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Lease-scoped active workload counters for current scheduling and an
/// in-memory time-weighted average for diagnostic Model Scout sampling.
/// Average occupancy is a Little's-Law utilisation estimate, not observed
/// queue delay: it reports the mean number of in-flight requests, including
/// the request that is currently being measured.
/// </summary>
public interface ILlmRouteLoadTracker
{
    /// <summary>Begin an active workload. Dispose exactly once when the call,
    /// streaming iteration, or background job reaches a terminal result.</summary>
    IDisposable Begin(
        string provider,
        string? model,
        LlmInteractivity interactivity);

    /// <summary>Wait briefly for emitted user-waiting work on a provider to
    /// clear, up to <paramref name="maximumWait"/>.</summary>
    Task WaitForUserWaitingQuietAsync(
        string provider,
        TimeSpan maximumWait,
        CancellationToken ct = default);

    /// <summary>
    /// By Little's Law the average number in flight equals arrival rate times time in system: 2
    /// requests per second, each taking 1.5 s, gives an average of 3.
    /// </summary>
    ModelScoutRouteLoadContext Snapshot();
}
