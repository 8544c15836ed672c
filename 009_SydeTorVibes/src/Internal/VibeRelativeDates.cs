/*
 * Turns strings such as @today, @monthend-1m or @weekstart+2weeks into calendar dates. Input is
 * trimmed, lowercased and stripped of spaces and underscores, then matched as a base word, an
 * optional signed count and an optional unit. TryResolve computes the base from Today and then
 * shifts it. Describe reuses the same pattern to build a label, and only for input TryResolve
 * accepts. AsDate tries sentinels first and falls back to ordinary date parsing. TodayOverride is
 * shared static state that changes what every resolution treats as today.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// Resolves Vibe relative-date sentinels (<c>@today</c>, <c>@monthEnd</c>, <c>@today-7days</c>, ...)
/// to concrete <see cref="DateTime"/> values for comparison and reporting.
/// </summary>
public static class VibeRelativeDates
{
    private static readonly Regex SentinelPattern = new(
        @"^@(?<base>[a-z]+)(?:(?<sign>[+-])(?<n>\d{1,4})(?<unit>[a-z]*))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Optional test/host override for "today". Unset, <see cref="Today"/> defers to <see cref="DateTime.Now"/>.</summary>
    public static Func<DateTime>? TodayOverride { get; set; }

    public static DateTime Today
    {
        get
        {
            // When the override is set it replaces the clock. The time of day is dropped and Kind
            // is set to Unspecified, so results compare as plain dates.
            var now = (TodayOverride?.Invoke()) ?? DateTime.Now;
            return DateTime.SpecifyKind(now.Date, DateTimeKind.Unspecified);
        }
    }

    public static bool IsRelative(object? raw) =>
        raw is string s && s.TrimStart().StartsWith('@');

    public static bool TryResolve(string? raw, out DateTime resolved)
    {
        resolved = default;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // The pattern accepts only lowercase letters, so this must run before matching; "@Month
        // End" and "@month_end" both become "@monthend".
        var normalized = raw.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);
        if (!normalized.StartsWith('@')) return false;

        var match = SentinelPattern.Match(normalized);
        if (!match.Success) return false;

        var today = Today;
        // Weeks start on Monday: (DayOfWeek + 6) % 7 gives the days since Monday, so a Sunday (0)
        // steps back 6 days.
        DateTime? resolvedBase = match.Groups["base"].Value switch
        {
            "today" or "now" => today,
            "yesterday" => today.AddDays(-1),
            "tomorrow" => today.AddDays(1),
            "weekstart" or "thisweek" or "startofweek" => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)),
            "endofweek" or "weekend" => today.AddDays(-(((int)today.DayOfWeek + 6) % 7)).AddDays(6),
            "thismonth" or "startofmonth" or "monthstart" => new DateTime(today.Year, today.Month, 1),
            "monthend" or "endofmonth" => new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)),
            "yearstart" or "startofyear" => new DateTime(today.Year, 1, 1),
            "endofyear" or "yearend" => new DateTime(today.Year, 12, 31),
            _ => null
        };
        // An unknown base word maps to null and fails here.
        if (resolvedBase is not DateTime baseDate) return false;

        // The sign group succeeds only when a count follows it. An empty unit means days, so
        // @today-7 is seven days back.
        if (match.Groups["sign"].Success)
        {
            if (!int.TryParse(match.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
            {
                return false;
            }
            if (match.Groups["sign"].Value == "-") amount = -amount;

            try
            {
                // Weeks multiply as long, so amount * 7 cannot overflow an int. "m" means month
                // here, and month or year shifts clamp to the month's last day, so Jan 31 +1m
                // gives the end of February.
                DateTime? shifted = match.Groups["unit"].Value switch
                {
                    "day" or "days" or "d" or "" => baseDate.AddDays(amount),
                    "week" or "weeks" or "wk" or "w" => baseDate.AddDays(amount * 7L),
                    "month" or "months" or "mo" or "m" => baseDate.AddMonths(amount),
                    "year" or "years" or "yr" or "y" => baseDate.AddYears(amount),
                    _ => null
                };
                if (shifted is null) return false;
                baseDate = shifted.Value;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Shifting past the DateTime range makes the Add methods throw, and that is
                // reported as a failure.
                return false;
            }
        }

        resolved = baseDate;
        return true;
    }

    /// <summary>Short human-readable label for a sentinel.</summary>
    public static string Describe(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var normalized = raw.Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", string.Empty);
        var match = SentinelPattern.Match(normalized);
        // Input that does not resolve, including an unknown base or unit, comes back trimmed as
        // typed.
        if (!match.Success || !TryResolve(raw, out _)) return raw.Trim();

        var baseLabel = match.Groups["base"].Value switch
        {
            "today" or "now" => "today",
            "yesterday" => "yesterday",
            "tomorrow" => "tomorrow",
            "weekstart" or "thisweek" or "startofweek" => "start of week",
            "endofweek" or "weekend" => "end of week",
            "thismonth" or "startofmonth" or "monthstart" => "start of month",
            "monthend" or "endofmonth" => "end of month",
            "yearstart" or "startofyear" => "start of year",
            "endofyear" or "yearend" => "end of year",
            var other => other
        };

        if (!match.Groups["sign"].Success) return baseLabel;

        var amount = match.Groups["n"].Value;
        var unit = match.Groups["unit"].Value switch
        {
            "day" or "days" or "d" or "" => "day",
            "week" or "weeks" or "wk" or "w" => "week",
            "month" or "months" or "mo" or "m" => "month",
            "year" or "years" or "yr" or "y" => "year",
            var other => other
        };
        // Plurals depend on the digit string, so "01" gives "days". For example, @today-7 gives
        // "today − 7 days", using a Unicode minus.
        var unitLabel = amount == "1" ? unit : unit + "s";
        return $"{baseLabel} {(match.Groups["sign"].Value == "-" ? "−" : "+")} {amount} {unitLabel}";
    }

    /// <summary>Converts a date, date offset, sentinel or date string to a <see cref="DateTime"/>, or null when unparseable.</summary>
    public static DateTime? AsDate(object? value) => value switch
    {
        null => null,
        DateTime d => d,
        DateTimeOffset o => o.DateTime,
        string s when TryResolve(s, out var resolved) => resolved,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) => parsed,
        _ => null
    };
}
