/*
 * Picks one queued or running local model job from a snapshot of the queue. Select narrows the
 * snapshot to overdue rows, or otherwise to the rows that share the smallest Priority value. It
 * keeps one head row per OwnerKey, then ranks those heads by embedding-batch match, least recent
 * service, priority, age and id. The caller's lastServed ticks and the batch returned by
 * EmbeddingBatch.Record carry state from one call to the next.
 */
using System.Globalization;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Chooses the next local Ollama operation in a small fair-share round robin across
/// application/owner pairs. Operations waiting longer than the starvation age bypass
/// the priority ordering.
/// </summary>
internal static class LocalLlmFairScheduler
{
    /// <summary>
    /// Chooses one item from a point-in-time snapshot. Embedding requests with the same
    /// model form a short in-flight batch so they can briefly overtake generation turns
    /// without letting a barrage of embedding work starve chat indefinitely.
    /// </summary>
    /// <param name="items">Queued or active external operations.</param>
    /// <param name="lastServed">Most recent start tick for each owner key.</param>
    /// <param name="now">Current scheduling time.</param>
    /// <param name="starvationAge">Age after which a waiting operation bypasses priority.</param>
    /// <param name="embeddingBatch">Current embedding affinity snapshot, if any.</param>
    /// <returns>The selected row, or null if only internal operations remain.</returns>
    internal static LocalLlmRuntimeQueueItem? Select(
        IReadOnlyList<LocalLlmRuntimeQueueItem> items,
        IReadOnlyDictionary<string, long> lastServed,
        DateTimeOffset now,
        TimeSpan starvationAge,
        EmbeddingBatch? embeddingBatch = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(lastServed);
        if (starvationAge < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(starvationAge));
        }

        // Rows in any other phase never compete, so a snapshot holding only those returns null.
        LocalLlmRuntimeQueueItem[] externalItems = items
            .Where(row => row.Phase is LocalLlmRuntimeQueuePhase.Queued or LocalLlmRuntimeQueuePhase.Running)
            .ToArray();
        if (externalItems.Length == 0)
        {
            return null;
        }

        // Once any row has waited at least starvationAge, every overdue row competes whatever its
        // priority; a zero age makes every row overdue.
        LocalLlmRuntimeQueueItem[] overdue = externalItems
            .Where(row => now - row.QueuedUtc >= starvationAge)
            .ToArray();
        // Without overdue rows, only rows with the smallest Priority value compete; for example,
        // values 2, 1 and 2 leave just the row with 1.
        int priority = externalItems.Min(Priority);
        IEnumerable<LocalLlmRuntimeQueueItem> eligible = overdue.Length == 0
            ? externalItems.Where(row => Priority(row) == priority)
            : overdue;

        // A batch continues only when nothing is overdue, every competing row has Priority 2, the
        // batch holds 1 to 3 embeddings, and fewer than 12 seconds have passed since it started; a
        // start time after now disables it.
        bool continueBatch = overdue.Length == 0 &&
            priority == 2 &&
            embeddingBatch is { Count: > 0 and < EmbeddingBatchSize } &&
            now >= embeddingBatch.StartedUtc &&
            now - embeddingBatch.StartedUtc < EmbeddingBatchDuration;

        // Each owner key puts forward only its own head row, so an owner with many jobs still gets
        // one turn per round. Heads are then ranked with batch matches first and then by oldest
        // lastServed tick; an owner missing from the map counts as tick 0 and goes ahead of owners
        // already served.
        return eligible
            .GroupBy(OwnerKey, StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(Priority)
                .ThenBy(row => row.QueuedUtc)
                .ThenBy(row => row.Id, StringComparer.Ordinal)
                .First())
            .OrderByDescending(row => continueBatch && embeddingBatch!.Matches(row))
            .ThenBy(row => lastServed.TryGetValue(OwnerKey(row), out long tick) ? tick : 0L)
            .ThenBy(Priority)
            .ThenBy(row => row.QueuedUtc)
            .ThenBy(row => row.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    internal static string OwnerKey(LocalLlmRuntimeQueueItem row)
    {
        // A null application becomes empty and is encoded as "0:".
        string application = row.Application ?? "";
        string owner = !string.IsNullOrWhiteSpace(row.SchedulingOwnerId)
            ? row.SchedulingOwnerId!
            : row.OwnerId!;
        // SchedulingOwnerId wins over OwnerId; when both are blank, the key falls back to the
        // process id plus the process start ticks.
        string ownerKey = !string.IsNullOrWhiteSpace(owner)
            ? $"owner:{Part(owner)}"
            : $"process:{row.ProcessId.ToString(CultureInfo.InvariantCulture)}:" +
                row.ProcessStartedUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        return Part(application) + ownerKey;
    }

    private static string Part(string value)
    {
        // Length prefixes keep keys unambiguous: application "ab" with owner "c" gives
        // "2:abowner:1:c", which no other pair produces.
        return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value;
    }

    private static int Priority(LocalLlmRuntimeQueueItem row)
    {
        // Select serves the smallest value first.
        return row.SchedulingClass == LocalLlmSchedulingClass.Background
            ? 0
            : row.Interactivity == LlmInteractivity.Background
                ? 1
                : 2;
    }

    private static readonly TimeSpan EmbeddingBatchDuration = TimeSpan.FromSeconds(12);

    /// <summary>
    /// A short-lived affinity window whose purpose is to coalesce bursts of
    /// embedding requests for one installed Ollama model. It has no hard-coded
    /// model identity, and the batch expires even if embeddings continue.
    /// </summary>
    /// <param name="Model">Ollama model tag.</param>
    /// <param name="Count">Embedding operations already dispatched in the window.</param>
    /// <param name="StartedUtc">Time of the first operation in the window.</param>
    internal sealed record EmbeddingBatch(
        string Model,
        int Count,
        DateTimeOffset StartedUtc)
    {
        internal bool Matches(LocalLlmRuntimeQueueItem row)
        {
            return IsEligible(row) &&
                string.Equals(
                    LlmRouter.NormalizeOllamaModelTag(Model),
                    LlmRouter.NormalizeOllamaModelTag(row.Model),
                    StringComparison.OrdinalIgnoreCase);
        }

        internal static EmbeddingBatch? Record(
            EmbeddingBatch? previous,
            LocalLlmRuntimeQueueItem row,
            DateTimeOffset now)
        {
            if (!IsEligible(row))
            {
                // An ineligible row ends any current batch.
                return null;
            }

            // A matching row extends the batch, with the count capped at EmbeddingBatchSize: 2
            // becomes 3, and 4 stays 4. Any other eligible row starts a new batch of 1 at now.
            // Expiry is not checked here; Select ignores batches older than
            // EmbeddingBatchDuration.
            return previous?.Matches(row) == true
                ? previous with { Count = Math.Clamp(previous.Count, 0, EmbeddingBatchSize - 1) + 1 }
                : new EmbeddingBatch(row.Model!, 1, now);
        }

        private static bool IsEligible(LocalLlmRuntimeQueueItem row)
        {
            return row.Kind == LocalLlmWorkloadKind.Embedding &&
                row.Interactivity == LlmInteractivity.Interactive &&
                row.SchedulingClass == LocalLlmSchedulingClass.Foreground &&
                OllamaProviderFamily.IsLocalDaemon(row.Provider) &&
                !string.IsNullOrWhiteSpace(row.Model);
        }
    }

    private const int EmbeddingBatchSize = 4;
}
