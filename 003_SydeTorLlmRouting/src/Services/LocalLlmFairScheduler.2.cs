/*
 * Picks the next queue item to run from a snapshot, without changing any state. Select keeps only
 * queued or active rows. It then keeps either every row past the starvation age or only the best
 * priority class, and reduces each owner to its oldest row. Finally it favors the owner with the
 * lowest last-served value. OwnerKey builds the grouping key, and the lastServed map is looked up
 * by that same key.
 */
using System.Globalization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Pure queue selection. Interactive work wins ties; owner aging prevents starvation.</summary>
internal static class LocalLlmFairScheduler
{
    internal static LocalLlmRuntimeQueueItem? Select(
        IReadOnlyList<LocalLlmRuntimeQueueItem> items,
        IReadOnlyDictionary<string, long> lastServed,
        DateTimeOffset now,
        TimeSpan starvationAge)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(lastServed);
        if (starvationAge < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(starvationAge));
        var waiting = items.Where(row => row.Phase is LocalLlmRuntimeQueuePhase.Queued or LocalLlmRuntimeQueuePhase.Active).ToArray();
        if (waiting.Length == 0) return null;
        // Once any row has waited starvationAge, all aged rows compete regardless of priority; a
        // zero age makes every row not queued in the future aged.
        var aged = waiting.Where(row => now - row.QueuedUtc >= starvationAge).ToArray();
        var bestClass = waiting.Min(Priority);
        var strata = aged.Length == 0 ? waiting.Where(row => Priority(row) == bestClass) : aged;
        // Owners missing from lastServed count as 0, ahead of any owner served with a positive
        // value; ties fall to the older row, then ordinal Id.
        return strata.GroupBy(OwnerKey, StringComparer.Ordinal)
            .Select(group => group.OrderBy(row => row.QueuedUtc).ThenBy(row => row.Id, StringComparer.Ordinal).First())
            .OrderBy(row => lastServed.TryGetValue(OwnerKey(row), out var served) ? served : 0L)
            .ThenBy(row => row.QueuedUtc)
            .ThenBy(row => row.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>Round-robin fairness key. Scheduling-owner must never collapse into one Application lane.</summary>
    internal static string OwnerKey(LocalLlmRuntimeQueueItem row)
    {
        var application = row.Application ?? "";
        var owner = string.IsNullOrWhiteSpace(row.SchedulingOwnerId) ? row.OwnerId : row.SchedulingOwnerId;
        // Without an owner, process id plus start ticks keeps a reused process id from merging
        // into an earlier process's lane.
        var ownerPart = !string.IsNullOrWhiteSpace(owner)
            ? "owner:" + Part(owner)
            : "process:" + row.ProcessId.ToString(CultureInfo.InvariantCulture) + ":" +
              row.ProcessStartedUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        return Part(application) + ownerPart;
    }

    /// <summary>
    /// The length prefix keeps keys unambiguous: application "ab" with owner "c" gives
    /// "2:abowner:1:c".
    /// </summary>
    private static string Part(string value) => value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value;

    /// <summary>
    /// Lower wins: Cheap class first, then interactive, then the rest.
    /// </summary>
    private static int Priority(LocalLlmRuntimeQueueItem row) =>
        row.SchedulingClass == LocalLlmSchedulingClass.Cheap ? 0 :
        row.Interactivity == LlmInteractivity.Interactive ? 1 : 2;
}
