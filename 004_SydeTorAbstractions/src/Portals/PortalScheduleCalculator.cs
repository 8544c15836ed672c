/*
 * Computes the next UTC due time for a daily or weekly check-in from an anchor time, with no clock
 * or I/O. A per-day jitter taken from a SHA-256 hash of the check-in id and anchor date is added
 * to the anchor plus the period. If the result lands in the definition's quiet hours in the given
 * zone, it is moved to the quiet-hours end hour on the matching local day, keeping a capped part
 * of the jitter.
 */
namespace SydeTor.Abstractions.Portals;

/// <summary>
/// Pure, deterministic next-run math for a <see cref="PortalCheckInDefinition"/>.
/// No clock access, no I/O. Jitter and quiet-hours are derived from stable inputs so the
/// same definition + anchor always produces the same answer.
/// </summary>
public static class PortalScheduleCalculator
{
    /// <summary>
    /// Hard upper bound on jitter applied to the projected run time.
    /// </summary>
    public const int MaxJitterMinutes = 120;

    /// <summary>
    /// Projects the next due time (UTC) for a definition anchored at the last successful run.
    /// Jitter is a pure function of <c>(CheckInId, anchor date)</c>; quiet hours are
    /// enforced in the user's local time zone.
    /// Returns null for disabled or deleted definitions and for schedules other than daily or weekly.
    /// </summary>
    /// <param name="definition">The scheduled check-in definition.</param>
    /// <param name="fromUtc">Anchor time (normally the last successful run or enable time).</param>
    /// <param name="localTimeZone">Optional override; defaults to <see cref="TimeZoneInfo.Local"/>.</param>
    public static DateTime? ComputeNextRunUtc(PortalCheckInDefinition definition, DateTime fromUtc, TimeZoneInfo localTimeZone = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!definition.IsEnabled || definition.DeletedAtUtc != null) return null;

        // Local input is converted to UTC. Utc and Unspecified values are relabelled as UTC
        // without shifting the clock reading.
        var anchorUtc = fromUtc.Kind == DateTimeKind.Local
            ? fromUtc.ToUniversalTime()
            : DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc);

        var period = definition.Schedule switch
        {
            PortalCheckInSchedule.Daily => TimeSpan.FromDays(1),
            PortalCheckInSchedule.Weekly => TimeSpan.FromDays(7),
            _ => TimeSpan.Zero,
        };
        if (period == TimeSpan.Zero) return null;

        // Example: anchor 2:00 UTC, Daily, jitter 17 gives a next run of 2:17 UTC the following
        // day.
        var jitterMinutes = ComputeDeterministicJitterMinutes(definition.Id, anchorUtc, definition.JitterMinutes);
        var nextUtc = anchorUtc + period + TimeSpan.FromMinutes(jitterMinutes);

        var tz = localTimeZone ?? TimeZoneInfo.Local;
        // Quiet hours apply only when both hours are set, each lies in 0 to 23, and they differ.
        // Otherwise the jittered time is returned unchanged.
        if (definition.QuietHoursStartLocalHour is { } start and >= 0 and <= 23
            && definition.QuietHoursEndLocalHour is { } end and >= 0 and <= 23
            && start != end)
        {
            var localNext = TimeZoneInfo.ConvertTimeFromUtc(nextUtc, tz);
            if (IsInQuietHours(localNext.Hour, start, end))
            {
                var day = localNext.Date;
                // For a window crossing midnight, such as 22 to 6, a time at or after 22 is moved
                // to 6 the next day. A time before 6 stays on its own day.
                if (start > end && localNext.Hour >= start) day = day.AddDays(1);
                var quietLengthHours = start > end ? start - end : 24 - end + start;
                // Caps the reused jitter at one minute under quietLengthHours hours and never
                // below zero. For start 22 and end 6 the cap is 959, so any jitter up to 120
                // passes through.
                var jitterInsideQuietHours = Math.Min(jitterMinutes, Math.Max(0, quietLengthHours * 60 - 1));
                // Builds an unzoned local time at the end hour plus the jitter, for example 6:17
                // when the jitter is 17.
                var quietStartLocal = DateTime.SpecifyKind(day.AddHours(end).AddMinutes(jitterInsideQuietHours), DateTimeKind.Unspecified);
                // Skip a spring-forward gap rather than guessing.
                if (tz.IsInvalidTime(quietStartLocal))
                    quietStartLocal = quietStartLocal.AddHours(1);
                nextUtc = TimeZoneInfo.ConvertTimeToUtc(quietStartLocal, tz);
            }
        }

        // Labels the result as UTC whichever path produced it.
        return DateTime.SpecifyKind(nextUtc, DateTimeKind.Utc);
    }

    /// <summary>
    /// The start hour counts as quiet and the end hour does not. For 22 to 6, hour 23 is quiet and
    /// hour 6 is not. Equal hours would make every hour quiet, which is why the caller skips that
    /// case.
    /// </summary>
    internal static bool IsInQuietHours(int hour, int startHour, int endHour)
    {
        if (startHour < endHour)
            return hour >= startHour && hour < endHour;
        return hour >= startHour || hour < endHour; // spans midnight
    }

    /// <summary>
    /// Deterministic non-negative jitter in whole minutes: SHA-256 of the check-in id plus the
    /// anchor <em>date</em> (not the minute), reduced into <c>[0, clamp(max)]</c>. The date-only
    /// anchor keeps a recalculation later in the same day stable instead of oscillating minute to
    /// minute. No randomness or system time is consumed.
    /// </summary>
    internal static int ComputeDeterministicJitterMinutes(Guid checkInId, DateTime anchorUtc, int maxJitterMinutes)
    {
        // Negative maxima become 0 and maxima above 120 become 120.
        var bound = Math.Clamp(maxJitterMinutes, 0, MaxJitterMinutes);
        if (bound == 0) return 0;

        // The id is written as 32 hex digits without hyphens, and the anchor contributes only its
        // calendar date, so every anchor on one day gives the same seed.
        var seed = $"{checkInId:N}:{anchorUtc:yyyyMMdd}";
        var digest = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        var value = BitConverter.ToUInt32(digest, 0);
        // Modulo bound+1 makes the range inclusive. A bound of 30 yields 0 through 30.
        return (int)(value % (uint)(bound + 1));
    }
}
