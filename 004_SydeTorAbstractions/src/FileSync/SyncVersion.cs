/*
 * Combines per-device counter maps: Merge keeps each device's maximum, Next bumps one device's
 * counter, and Dominates tests whether one map has seen everything another has.
 */
namespace SydeTor.Abstractions.FileSync;

/// <summary>
/// Per-device logical counters. The larger value wins; concurrent different values are conflict candidates.
/// </summary>
public static class SyncVersion
{
    public static Dictionary<string, long> Merge(IReadOnlyDictionary<string, long> a, IReadOnlyDictionary<string, long> b)
    {
        Dictionary<string, long> result = new(a, StringComparer.Ordinal);
        // A device missing from the first map counts as 0, so {x:1} merged with {y:4} gives {x:1,
        // y:4}.
        foreach (var (device, version) in b) result[device] = Math.Max(result.GetValueOrDefault(device), version);
        return result;
    }

    public static Dictionary<string, long> Next(IReadOnlyDictionary<string, long> previous, string device)
    {
        Dictionary<string, long> result = new(previous, StringComparer.Ordinal);
        // checked throws OverflowException at long.MaxValue instead of wrapping to a negative
        // counter.
        result[device] = checked(result.GetValueOrDefault(device) + 1);
        return result;
    }

    public static bool Dominates(IReadOnlyDictionary<string, long> a, IReadOnlyDictionary<string, long> b) =>
        b.All(p => a.TryGetValue(p.Key, out var v) && v >= p.Value);
}
