using System.Globalization;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// The optimistic version token: the database-side check, the client's conflict comparison, and every process-side guard go
/// through THESE — exact instant comparison across UTC, local, and unspecified DateTimeKinds. A single shared definition is what
/// keeps the guards agreeing with the committed write.
/// </summary>
internal static class VibeRecordVersions
{
    /// <summary>
    /// True when the stored <c>UpdatedUtc</c> text names the same instant as the expected version (see <see cref="SameInstant"/>).
    /// </summary>
    public static bool Matches(string? stored, DateTime expected) =>
        !string.IsNullOrWhiteSpace(stored)
        && DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime storedUtc)
        && SameInstant(storedUtc, expected);

    /// <summary>
    /// True when both instants name the SAME point in time — comparing raw ticks across mixed DateTimeKinds would report a
    /// spurious “modified since you loaded it” on valid updates. Unspecified kinds are treated as UTC; <see cref="Matches"/>
    /// compares the token after this same normalisation.
    /// </summary>
    public static bool SameInstant(DateTime a, DateTime b) => ToUtc(a).Ticks == ToUtc(b).Ticks;

    /// <summary>
    /// A fresh optimistic-version marker that never regresses: <c>UtcNow</c> at timer resolution can fall at or before the previous
    /// <c>UpdatedUtc</c>, so the result is at least one tick after <paramref name="previous"/>.
    /// </summary>
    public static DateTime Next(DateTime previous)
    {
        DateTime now = DateTime.UtcNow;
        var floor = ToUtc(previous).AddTicks(1);
        return now >= floor ? now : floor;
    }

    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
