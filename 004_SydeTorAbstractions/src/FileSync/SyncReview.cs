/*
 * Compares copies of one shared root across devices and tracks which paths still need a
 * starting-content choice. SyncReview finds each device's copy of a path and flags paths whose
 * hashes disagree. It also merges every device's counters through SyncVersion into the version for
 * a resolution. SyncReviewProgress combines a review with the chosen paths to report whether
 * choices can be applied.
 */
namespace SydeTor.Abstractions.FileSync;

/// <summary>Snapshot of a shared root on all selected devices.</summary>
public sealed record SyncReview(string RootId, long Revision, IReadOnlyList<SyncReviewDevice> Devices)
{
    /// <summary>True when every selected device was examined and can be chosen as a source.</summary>
    public bool IsComplete => Devices.Count > 0 && Devices.All(d => d.IsAvailable);

    /// <summary>Union of relative paths reported by devices, in deterministic order.</summary>
    public IReadOnlyList<string> Paths => Devices.Where(d => d.IsAvailable).SelectMany(d => d.Files).Select(f => f.RelativePath).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Throws unless exactly one device has this id and that device is available; a device without
    /// the file yields an empty copy holding only the path, so absence still takes part in
    /// comparisons.
    /// </summary>
    public SyncReviewCopy Copy(string deviceId, string path) =>
        (Devices.Single(d => d.DeviceId == deviceId).IsAvailable
            ? Devices.Single(d => d.DeviceId == deviceId).Files.SingleOrDefault(f => f.RelativePath == path)
            : throw new InvalidOperationException($"{Devices.Single(d => d.DeviceId == deviceId).DisplayName} is unavailable. Refresh the comparison after updating or reconnecting it.")) ?? new SyncReviewCopy { RelativePath = path };

    /// <summary>
    /// An incomplete review always differs, and the short-circuit keeps Copy from throwing on
    /// unavailable devices; otherwise more than one distinct hash, ignoring case, marks a
    /// difference.
    /// </summary>
    public bool Differs(string path) => !IsComplete || Devices.Select(d => Copy(d.DeviceId, path).Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any();

    /// <summary>
    /// Example: {a:2, b:1} and {a:1, b:3} merge to {a:2, b:3}, and resolver a yields {a:3, b:3},
    /// which dominates every device's copy.
    /// </summary>
    public IReadOnlyDictionary<string, long> ResolutionVersion(string path, string resolver) =>
        IsComplete
            ? SyncVersion.Next(Devices.Select(d => Copy(d.DeviceId, path).Version)
                .Aggregate(new Dictionary<string, long>(), SyncVersion.Merge), resolver)
            : throw new InvalidOperationException("Every selected device must be reviewed before applying choices.");

    /// <summary>
    /// Mutual domination holds only when both maps have the same keys and equal counters.
    /// </summary>
    public static bool SameSnapshot(SyncReviewCopy a, SyncReviewCopy b) =>
        string.Equals(a.Sha256, b.Sha256, StringComparison.OrdinalIgnoreCase) &&
        SyncVersion.Dominates(a.Version, b.Version) && SyncVersion.Dominates(b.Version, a.Version);
}

public sealed record SyncReviewProgress(bool CanApply, int RemainingChoices, string Guidance)
{
    public static SyncReviewProgress For(SyncReview review, IEnumerable<string> chosenPaths)
    {
        if (!review.IsComplete)
        {
            var waiting = review.Devices.Where(d => !d.IsAvailable).ToArray();
            var that = waiting.Select(d => d.DisplayName);
            return new(false, review.Paths.Count, $"Sync is waiting for {string.Join(", ", that)}. Compare available copies now; choices and editing unlock after every device responds." +
                Environment.NewLine + "Open SwarmSpan on the unavailable devices, resolve the details below, then click ‘Refresh comparison’." + Environment.NewLine + string.Join(Environment.NewLine, waiting.Select(d => $"{d.DisplayName}: {d.Error}")));
        }
        var chosen = chosenPaths.ToHashSet(StringComparer.Ordinal);
        // Outside a complete review every listed path counts as remaining; here only differing
        // paths without a choice count, and chosen paths that match nothing are ignored.
        var remaining = review.Paths.Count(path => review.Differs(path) && !chosen.Contains(path));
        return new(remaining == 0, remaining, remaining > 0
            ? $"All {review.Devices.Count} devices responded. {remaining} file(s) still need a starting-content choice. Choose a device copy for each, or compare and save an edited result. Then click ‘Apply choices and start sync’."
            : "All devices responded and every file has a starting-content choice. Click ‘Apply choices and start sync’ to verify the copies and enable automatic two-way sync.");
    }
}
