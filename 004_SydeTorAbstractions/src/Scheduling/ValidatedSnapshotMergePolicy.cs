/*
 * Decides whether a remote snapshot replaces the local one by comparing epochs first, and
 * validation flags only when the epochs tie.
 */
namespace SydeTor.Abstractions.Scheduling;

/// <summary>
/// Last-write decision for merging a remote provider snapshot into a local one: a strictly newer
/// epoch replaces, an equal epoch may upgrade an unvalidated result to a validated one, and
/// anything else keeps the local value. An absent epoch is always replaceable.
/// </summary>
public static class ValidatedSnapshotMergePolicy
{
    /// <summary>Whether the incoming snapshot should replace the current one.</summary>
    public static bool CanReplace(DateTime? currentEpoch, bool? currentValidated,
        DateTime? incomingEpoch, bool? incomingValidated)
    {
        if (currentEpoch is null) return true;
        if (incomingEpoch is null || incomingEpoch < currentEpoch) return false;
        if (incomingEpoch > currentEpoch) return true;
        // On a tie, only a validated current value is protected: validated current against
        // unvalidated incoming keeps local, while an unvalidated current is replaced even by
        // another unvalidated snapshot.
        return currentValidated != true || incomingValidated == true;
    }
}
