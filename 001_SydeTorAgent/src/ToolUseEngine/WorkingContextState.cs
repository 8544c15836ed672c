namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Provider-facing working-context assembly state.
/// </summary>
public sealed class WorkingContextState
{
    public WorkingContextState(WorkingContextIdentity identity, WorkingContextAuthority authority)
    {
        Identity = identity;
        Authority = authority;
        SourcePacks = new List<SydeTor.Abstractions.Context.ContextPack>();
        ObservedStates = Array.Empty<SydeTor.Agent.Continual.MissionObservedState>();
        UnprovenSourceCallIds = new List<string>();
        SourceProofComplete = true;
        InvalidatedSources = Array.Empty<string>();
    }

    public WorkingContextIdentity Identity { get; }
    public WorkingContextAuthority Authority { get; set; }
    public List<SydeTor.Abstractions.Context.ContextPack> SourcePacks { get; }

    public IReadOnlyList<SydeTor.Agent.Continual.MissionObservedState> ObservedStates { get; set; }

    /// <summary>
    /// Callback invoked at compaction boundaries to persist the session's
    /// committed history before the working context is reconstructed.
    /// </summary>
    public Func<CancellationToken, Task>? PersistDurableBoundaryAsync { get; set; }

    /// <summary>
    /// Source-call IDs supplied by fresh continuation state that have not yet
    /// been durably proven. Kept separate from prior manifest evidence so stale
    /// source proof cannot authorize newly supplied continuity context.
    /// </summary>
    public List<string> UnprovenSourceCallIds { get; }

    /// <summary>Optional resolver for persisted tool-call source references.</summary>
    public Func<IReadOnlyList<string>, CancellationToken, Task<bool>>? ValidateSourceCallProofsAsync { get; init; }

    public long Generation { get; set; }
    public WorkingContextProviderState? ProviderState { get; set; }
    public IReadOnlyList<SydeTor.Abstractions.LlmRouting.ChatMessage>? NeutralProjection { get; set; }
    public int CommittedPrefixCount { get; set; }
    public int ResumeAfterMessageCount { get; set; }
    public bool SourceProofComplete { get; set; }
    public Func<CancellationToken, Task<WorkingContextAuthority>>? RefreshAuthorityAsync { get; init; }
    public Func<CancellationToken, Task<IReadOnlyList<SydeTor.Agent.Continual.MissionObservedState>>>? RefreshObservedStatesAsync { get; init; }
    public WorkingContextCheckpoint? Restored { get; set; }
    public string? ReconstructionReason { get; set; }
    public bool LastPublicationWasTurnOnly { get; set; }
    public IReadOnlyList<string> InvalidatedSources { get; set; }
    public string? EphemeralTurnContextBlock { get; set; }

    /// <summary>
    /// Adds assembly packs while retaining prompt-visible chronology: replay
    /// packs already present sort before the new turn, while multiple coding
    /// turns are combined into one deterministic tail pack. A blocking audit
    /// failure takes precedence over the newest audit.
    /// </summary>
    public void MergeSourcePacks(
        IEnumerable<SydeTor.Abstractions.Context.ContextPack> incoming,
        bool incomingIsOlder = false)
    {
        // Matched case-insensitively, so "Coding-Turn" counts as a coding-turn pack.
        static bool IsCodingTurnPack(SydeTor.Abstractions.Context.ContextPack pack) =>
            string.Equals(pack.Purpose, "coding-turn", StringComparison.OrdinalIgnoreCase);

        ArgumentNullException.ThrowIfNull(incoming);
        // Materialized once because the packs are enumerated by both the Any check and the split
        // loop.
        var incomingPacks = incoming as IReadOnlyList<SydeTor.Abstractions.Context.ContextPack>
            ?? incoming.ToArray();
        // An empty batch leaves SourcePacks exactly as it was, without regrouping existing packs.
        if (incomingPacks.Count == 0)
        {
            return;
        }

        // Existing callers may insert non-turn packs directly. Preserve their
        // previous "keep existing first, then append" behavior in that case.
        if (!SourcePacks.Any(IsCodingTurnPack)
            && !incomingPacks.Any(IsCodingTurnPack))
        {
            SourcePacks.AddRange(incomingPacks);
            return;
        }

        var replayRun = new List<SydeTor.Abstractions.Context.ContextPack>();
        var existingTurns = new List<SydeTor.Abstractions.Context.ContextPack>();
        foreach (var pack in SourcePacks)
        {
            if (IsCodingTurnPack(pack))
            {
                existingTurns.Add(pack);
            }
            else
            {
                replayRun.Add(pack);
            }
        }

        var incomingReplayRun = new List<SydeTor.Abstractions.Context.ContextPack>();
        var incomingTurns = new List<SydeTor.Abstractions.Context.ContextPack>();
        foreach (var pack in incomingPacks)
        {
            if (IsCodingTurnPack(pack))
            {
                incomingTurns.Add(pack);
            }
            else
            {
                incomingReplayRun.Add(pack);
            }
        }

        // Non-turn packs keep their relative order, existing before incoming; all coding-turn
        // packs collapse into one pack at the tail.
        SourcePacks.Clear();
        SourcePacks.AddRange(replayRun);
        SourcePacks.AddRange(incomingReplayRun);

        // MergeCodingTurnPacks expects newest-first and gives the first
        // blocking audit failure precedence. The same rule applies whether the
        // newest pack arrived from this refresh or was already projected.
        var turnsNewestFirst = new List<SydeTor.Abstractions.Context.ContextPack>(
            existingTurns.Count + incomingTurns.Count);
        // Each list is read oldest-first and reversed. With existing [T1, T2] and incoming [T3],
        // this yields [T3, T2, T1], or [T2, T1, T3] when incomingIsOlder is set.
        if (incomingIsOlder)
        {
            for (var i = existingTurns.Count - 1; i >= 0; i--)
            {
                turnsNewestFirst.Add(existingTurns[i]);
            }

            for (var i = incomingTurns.Count - 1; i >= 0; i--)
            {
                turnsNewestFirst.Add(incomingTurns[i]);
            }
        }
        else
        {
            for (var i = incomingTurns.Count - 1; i >= 0; i--)
            {
                turnsNewestFirst.Add(incomingTurns[i]);
            }

            for (var i = existingTurns.Count - 1; i >= 0; i--)
            {
                turnsNewestFirst.Add(existingTurns[i]);
            }
        }

        if (turnsNewestFirst.Count > 0)
        {
            // A previously merged tail pack is itself a coding-turn pack, so it is folded in again
            // on every merge.
            SourcePacks.Add(MergeCodingTurnPacks(turnsNewestFirst));
        }
    }

    private static SydeTor.Abstractions.Context.ContextPack MergeCodingTurnPacks(
        IReadOnlyList<SydeTor.Abstractions.Context.ContextPack> newestFirst)
    {
        // A lone pack is returned as is, so its IDs are never renamed.
        if (newestFirst.Count == 1)
        {
            return newestFirst[0];
        }

        var newest = newestFirst[0];
        // The first blocking failure in newest-first order wins; otherwise the newest pack's audit
        // is kept.
        var blockingAudit = newestFirst.FirstOrDefault(p => p.HasBlockingAuditFailure);

        static string SourceKey(SydeTor.Abstractions.Context.ContextSource source)
        {
            // The locator prefers Uri, then RecordId, then Id. It is trimmed and uses forward
            // slashes, so kind File with " src\a.cs" keys as "File|src/a.cs" and matches
            // "SRC/A.cs" through the case-insensitive map.
            var locator = !string.IsNullOrWhiteSpace(source.Uri)
                ? source.Uri!
                : !string.IsNullOrWhiteSpace(source.RecordId)
                    ? source.RecordId!
                    : source.Id;
            locator = locator.Trim();
            if (locator.Contains('\\'))
            {
                locator = locator.Replace('\\', '/');
            }

            return source.Kind + "|" + locator;
        }

        var mergedSources = new List<SydeTor.Abstractions.Context.ContextSource>();
        var mergedItems = new List<SydeTor.Abstractions.Context.ContextItem>();
        var sourceByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var usedSourceIds = new HashSet<string>(StringComparer.Ordinal);
        var usedItemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pack in newestFirst)
        {
            var localIdRemap = new Dictionary<string, string>(StringComparer.Ordinal);
            var usableSourceIds = new HashSet<string>(StringComparer.Ordinal);

            // Process every source in this pack before its items. Same-pack
            // evidence or cross-pack references may precede their declaration.
            foreach (var source in pack.Sources)
            {
                var sourceKey = SourceKey(source);
                // A source already declared by a newer pack wins, and this pack's local ID is
                // redirected to it.
                if (sourceByKey.TryGetValue(sourceKey, out var existingSourceId))
                {
                    localIdRemap[source.Id] = existingSourceId;
                    continue;
                }

                var stableSourceId = source.Id;
                var stableSource = source;
                // The same ID with a different key is renamed using the merged count. For example,
                // "s1" arriving when three sources are merged becomes "s1#3".
                if (!usedSourceIds.Add(stableSourceId))
                {
                    stableSourceId = source.Id + "#" + mergedSources.Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    usedSourceIds.Add(stableSourceId);
                    stableSource = source with { Id = stableSourceId };
                }

                sourceByKey[sourceKey] = stableSourceId;
                localIdRemap[source.Id] = stableSourceId;
                usableSourceIds.Add(stableSourceId);
                mergedSources.Add(stableSource);
            }

            foreach (var item in pack.Items)
            {
                // Distinct removes repeats when two local IDs resolve to the same merged source.
                var remappedSourceIds = item.SourceIds
                    .Select(id => localIdRemap.TryGetValue(id, out var mapped) ? mapped : id)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // Items with no source IDs are always kept.
                if (remappedSourceIds.Length > 0
                    && !remappedSourceIds.All(usedSourceIds.Contains))
                {
                    // Omit items that reference a source no merged pack declares.
                    continue;
                }

                // True only when the item cites a source that this pack itself added to the merge.
                var duplicatesPriorItem = remappedSourceIds.Any(usableSourceIds.Contains);
                var stableItemId = item.Id;
                if (!usedItemIds.Add(stableItemId))
                {
                    if (!duplicatesPriorItem)
                    {
                        // Drop an older item whose identifier collides and
                        // that adds no source of its own pack.
                        continue;
                    }

                    // Suffixed with the merged item count, for example "i2#5", so that both
                    // colliding items survive.
                    stableItemId = item.Id + "#" + mergedItems.Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                    usedItemIds.Add(stableItemId);
                }

                // The original instance is reused when nothing changed, avoiding a needless copy.
                var stableItem = string.Equals(stableItemId, item.Id, StringComparison.Ordinal)
                    ? item
                    : item with { Id = stableItemId };
                if (!remappedSourceIds.SequenceEqual(item.SourceIds, StringComparer.Ordinal))
                {
                    stableItem = stableItem with { SourceIds = remappedSourceIds };
                }

                mergedItems.Add(stableItem);
            }
        }

        // Every property except Items, Sources and Audit comes from the newest pack.
        return newest with
        {
            Items = mergedItems,
            Sources = mergedSources,
            Audit = blockingAudit?.Audit ?? newest.Audit
        };
    }
}
