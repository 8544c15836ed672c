/*
 * Handles a lost optimistic-concurrency write by reloading the record once and comparing its
 * stored revision with the one the failed write used, rethrowing the original conflict if nothing
 * newer is stored.
 */
using System.Runtime.ExceptionServices;

namespace SydeTor.Abstractions.Scheduling;

/// <summary>
/// Backend-neutral recovery for a write that lost its optimistic-concurrency race.
/// Callers inject the reload and revision reader, so no database, HTTP, or file format leaks upward.
/// </summary>
public static class RevisionConflictRecovery
{
    /// <summary>
    /// Resets a conflicted caller to its latest state by reloading it instead of busy-spinning.
    /// Rethrows the original conflict when the reload still holds the loser's revision: a genuine
    /// concurrent writer, not a cache miss, so retrying with the same revision would fail again
    /// immediately and forever. Null (row deleted) and newer revisions both count as recovered.
    /// A single reload keeps the recovery bounded.
    /// </summary>
    public static async Task<T?> ReloadAsync<T>(long attemptedRevision,
        Func<CancellationToken, Task<T?>> reload, Func<T, long> revision,
        Exception conflict, CancellationToken ct = default) where T : class
    {
        ct.ThrowIfCancellationRequested();
        var latest = await reload(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // With an attempted revision of 7, a reload still at 7 rethrows the conflict with its
        // original stack trace, while a reload at 8 or a null record is returned to the caller.
        if (latest is not null && revision(latest) <= attemptedRevision)
            ExceptionDispatchInfo.Capture(conflict).Throw();
        // A store that resolves from memory without yielding still returns asynchronously here.
        await Task.Yield();
        return latest;
    }
}
