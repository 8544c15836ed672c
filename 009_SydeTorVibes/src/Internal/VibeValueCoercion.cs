/*
 * Converts field values between four forms: text a user typed, the CLR value the app works with,
 * the value written to a SQLite column, and text for display or for pre-filling an input. The
 * conversion methods each switch on the field's type: FromInput turns text into a CLR value,
 * ToStorage turns that into a column value, FromStorage reads it back, and ToDisplay and
 * ToInputString render it. ParseMultiSelect, ToBool and ToDateTime are shared helpers, so
 * multi-value fields accept a string sequence, a JSON array string or comma-separated text at each
 * stage. No state is held.
 */
using System.Globalization;
using System.Text.Json;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// Converts values between the CLR shapes used by the app, the storage representation
/// written to SQLite, and human-readable display strings.
/// </summary>
public static class VibeValueCoercion
{
    /// <summary>
    /// Invariant pattern of four-digit year, two-digit month and two-digit day, used both for
    /// stored Date values and for pre-filling date inputs, so one form can be read as the other.
    /// </summary>
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>Parses raw user input (as typed in a list page or widget) into the canonical CLR value for a field.</summary>
    public static object? FromInput(VibeField field, string? raw)
    {
        // Null and whitespace-only input both become null, so clearing a field removes its value
        // instead of failing a parse.
        if (raw is null) return null;
        var s = raw.Trim();
        if (s.Length == 0) return null;

        switch (field.Type)
        {
            case VibeFieldType.Number:
            case VibeFieldType.Currency:
                // Invariant culture is tried first with thousands separators disallowed: "1.5"
                // gives 1.5 here, while "1,5" fails and falls through to the current culture,
                // where a comma-decimal culture reads it as 1.5.
                if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d)) return d;
                // The fallback keeps thousands separators allowed, so grouped input in the user's
                // culture still parses.
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
                throw new FormatException($"'{raw}' is not a valid number for '{field.Label}'.");

            case VibeFieldType.Integer:
                if (long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var l)) return l;
                // Fractional text is rounded with Math.Round's default to-even rule: "2.5" gives 2
                // and "3.5" gives 4.
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return (long)Math.Round(d);
                throw new FormatException($"'{raw}' is not a whole number for '{field.Label}'.");

            case VibeFieldType.Rating:
                // Parses with the current culture and clamps into 0..5: "7" gives 5 and "-2" gives
                // 0, while "4.5" fails and throws.
                if (long.TryParse(s, out var r)) return Math.Clamp(r, 0, 5);
                throw new FormatException($"'{raw}' is not a valid rating for '{field.Label}'.");

            case VibeFieldType.Boolean:
                var lower = s.ToLowerInvariant();
                // Any other text, including "no", "0" or a typo, yields false rather than an
                // error.
                return lower is "1" or "true" or "yes" or "on" or "y";

            case VibeFieldType.Date:
                // Relative words are resolved first and only the date part is kept; then invariant
                // parsing, then the current culture.
                if (VibeRelativeDates.TryResolve(s, out var relDate)) return relDate.Date;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return dt.Date;
                if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt)) return dt.Date;
                throw new FormatException($"'{raw}' is not a valid date for '{field.Label}'.");

            case VibeFieldType.DateTime:
                // Same order as Date, but the time of day is kept.
                if (VibeRelativeDates.TryResolve(s, out var relDateTime)) return relDateTime;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtt)) return dtt;
                if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out dtt)) return dtt;
                throw new FormatException($"'{raw}' is not a valid date/time for '{field.Label}'.");

            case VibeFieldType.MultiSelect:
                return ParseMultiSelect(s);

            case VibeFieldType.Reference:
                // A single reference keeps the trimmed text; a multi reference becomes a list like
                // a multi-select.
                return field.ReferenceMulti ? ParseMultiSelect(s) : s;

            default:
                // Any other field type keeps the trimmed text unchanged.
                return s;
        }
    }

    /// <summary>Splits a comma-separated (or JSON array encoded) string into a clean list of selected values.</summary>
    public static List<string> ParseMultiSelect(string s)
    {
        s = s.Trim();
        // Text starting with '[' is tried as a JSON string array with blank entries dropped;
        // malformed JSON or a non-string array raises JsonException and falls through to comma
        // splitting, so "[a, b" gives "[a" and "b".
        if (s.StartsWith('['))
        {
            try
            {
                var arr = JsonSerializer.Deserialize<List<string>>(s);
                if (arr is not null) return arr.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            }
            catch (JsonException) { }
        }
        // Trimming plus removing empties drops blank entries: "a, ,b" gives "a" and "b", and empty
        // text gives an empty list.
        return s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Converts a CLR value into the representation stored in the per-object data table for this field.</summary>
    public static object? ToStorage(VibeField field, object? value)
    {
        if (value is null) return null;

        switch (field.Type)
        {
            case VibeFieldType.Number:
            case VibeFieldType.Currency:
                // A string value is parsed with invariant culture; bad text throws
                // FormatException, which ToStorageForFilter turns into null.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);

            case VibeFieldType.Integer:
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);

            case VibeFieldType.Rating:
                // Clamped again because values can reach this point without passing through
                // FromInput.
                return Math.Clamp(Convert.ToInt64(value, CultureInfo.InvariantCulture), 0, 5);

            case VibeFieldType.Boolean:
                // Stored as 0 or 1; FromStorage reads any nonzero value as true.
                return ToBool(value) ? 1L : 0L;

            case VibeFieldType.Date:
            {
                var dt = ToDateTime(value);
                // Unrecognised values make ToDateTime return null, so null is stored instead of an
                // exception.
                return dt?.ToString(DateFormat, CultureInfo.InvariantCulture); // local date, no time, no zone shifting
            }

            case VibeFieldType.DateTime:
            {
                // Local wall-clock time in round-trip format, without a zone suffix.
                var dt = ToDateTime(value);
                // Setting the kind to Unspecified makes the "o" format write no "Z" or offset; a
                // UTC value's clock digits are written as they are, not converted.
                return dt.HasValue ? DateTime.SpecifyKind(dt.Value, DateTimeKind.Unspecified).ToString("o", CultureInfo.InvariantCulture) : null;
            }

            case VibeFieldType.MultiSelect:
            {
                IEnumerable<string> parts;
                // A plain string is not an IEnumerable<string>, so it takes the parsing branch; a
                // list from FromInput is used directly.
                if (value is IEnumerable<string> seq) parts = seq;
                else parts = ParseMultiSelect(value.ToString() ?? "");
                // Always a JSON array text, "[]" when no entries remain.
                return JsonSerializer.Serialize(parts.ToList());
            }

            case VibeFieldType.Reference:
            {
                // Single references fit in a TEXT column; multi references are stored as a JSON array of target ObjectIds.
                if (!field.ReferenceMulti) return value.ToString();
                IEnumerable<string> ids;
                if (value is IEnumerable<string> seq) ids = seq;
                else ids = ParseMultiSelect(value.ToString() ?? "");
                return JsonSerializer.Serialize(ids.ToList());
            }

            default:
                return value.ToString();
        }
    }

    /// <summary>Best-effort storage form of a *filter* value. A filter value is often typed text
    /// (which may be a relative word such as <c>"today"</c>) or a computed result that
    /// <see cref="ToStorage"/> cannot always convert. Returns <c>null</c> (the caller's sentinel for
    /// "can't be meaningfully matched against this column") when the value can't be coerced, instead of
    /// throwing; without a field the value passes straight through unchanged.</summary>
    public static object? ToStorageForFilter(VibeField field, object? value)
    {
        // With no field there is no type to convert to, so the value is returned as given.
        if (field is null) return value;
        try
        {
            // Only format, overflow and cast failures become null; any other exception still
            // propagates to the caller.
            return ToStorage(field, value);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>Converts values fetched from SQLite back into their canonical CLR shape for a field.</summary>
    public static object? FromStorage(VibeField field, object? dbValue)
    {
        // DBNull, as database readers return for NULL columns, is treated the same as null.
        if (dbValue is null or DBNull) return null;

        switch (field.Type)
        {
            case VibeFieldType.Number:
            case VibeFieldType.Currency:
                return Convert.ToDouble(dbValue, CultureInfo.InvariantCulture);

            case VibeFieldType.Integer:
            case VibeFieldType.Rating:
                // Ratings are not clamped on read; whatever integer is stored comes back.
                return Convert.ToInt64(dbValue, CultureInfo.InvariantCulture);

            case VibeFieldType.Boolean:
                return Convert.ToInt64(dbValue, CultureInfo.InvariantCulture) != 0;

            case VibeFieldType.Date:
            case VibeFieldType.DateTime:
            {
                var s = dbValue.ToString()!;
                // Stored text without a zone suffix parses with Unspecified kind; a Date value
                // comes back at midnight, and unparseable text gives null.
                return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : (DateTime?)null;
            }

            case VibeFieldType.MultiSelect:
            {
                var s = dbValue.ToString() ?? "[]";
                // A JSON "null" gives an empty list; text that is not JSON is split on commas
                // instead.
                try { return JsonSerializer.Deserialize<List<string>>(s) ?? new List<string>(); }
                catch (JsonException) { return ParseMultiSelect(s); }
            }

            case VibeFieldType.Reference:
            {
                // Single references are read back as plain text, mirroring ToStorage.
                if (!field.ReferenceMulti) return dbValue.ToString();
                var s = dbValue.ToString() ?? "[]";
                try { return JsonSerializer.Deserialize<List<string>>(s) ?? new List<string>(); }
                catch (JsonException) { return ParseMultiSelect(s); }
            }

            default:
                return dbValue.ToString();
        }
    }

    /// <summary>Formats a CLR value as display text using the app's invariant representations where appropriate.</summary>
    public static string ToDisplay(VibeField field, object? value)
    {
        if (value is null) return string.Empty;

        switch (field.Type)
        {
            case VibeFieldType.Boolean:
                return ToBool(value) ? "Yes" : "No";

            case VibeFieldType.Currency:
            {
                var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // "C" uses the current culture's currency symbol and decimal places.
                return d.ToString("C", CultureInfo.CurrentCulture);
            }

            case VibeFieldType.Number:
            case VibeFieldType.Computed:
            {
                var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // Up to four decimals with trailing zeros dropped: 2.50 shows "2.5" and 1.23456
                // shows "1.2346". Computed values must convert to double or this throws.
                return d.ToString("0.####", CultureInfo.CurrentCulture);
            }

            case VibeFieldType.Rating:
            {
                var n = (int)Convert.ToInt64(value, CultureInfo.InvariantCulture);
                // Filled and empty stars always total five for in-range values: 3 gives three
                // filled and two empty; 7 gives five filled, and -1 gives five empty.
                return new string('★', Math.Clamp(n, 0, 5)) + new string('☆', Math.Clamp(5 - n, 0, 5));
            }

            case VibeFieldType.Date:
            {
                var dt = ToDateTime(value);
                return dt?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty; // current culture's short date
            }

            case VibeFieldType.DateTime:
            {
                var dt = ToDateTime(value);
                return dt?.ToString("g", CultureInfo.CurrentCulture) ?? string.Empty; // current culture's general dt
            }

            case VibeFieldType.MultiSelect:
            {
                IEnumerable<string> parts;
                if (value is IEnumerable<string> seq) parts = seq;
                else parts = ParseMultiSelect(value.ToString() ?? "");
                return string.Join(", ", parts);
            }

            case VibeFieldType.Reference:
            {
                if (!field.ReferenceMulti) return value.ToString() ?? string.Empty;
                IEnumerable<string> ids;
                if (value is IEnumerable<string> seq) ids = seq;
                else ids = ParseMultiSelect(value.ToString() ?? "");
                // Joins the referenced ObjectIds as-is.
                return string.Join(", ", ids);
            }

            default:
                return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>Formats a CLR value as a string suitable for pre-filling an input control of the field's type.</summary>
    public static string ToInputString(VibeField field, object? value)
    {
        if (value is null) return string.Empty;

        switch (field.Type)
        {
            case VibeFieldType.Date:
            {
                var dt = ToDateTime(value);
                return dt?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            case VibeFieldType.DateTime:
            {
                var dt = ToDateTime(value);
                // Seconds and fractions are dropped, as the input format carries only minutes.
                return dt?.ToString(@"yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) ?? string.Empty; // `datetime-local` input format
            }
            case VibeFieldType.Boolean:
                // Lowercase words that FromInput reads back as true or false.
                return ToBool(value) ? "true" : "false";
            case VibeFieldType.Number:
            case VibeFieldType.Currency:
                // Invariant text so FromInput's first, invariant parse reads it back unchanged.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            case VibeFieldType.Integer:
            case VibeFieldType.Rating:
                return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            case VibeFieldType.MultiSelect:
            {
                IEnumerable<string> parts;
                if (value is IEnumerable<string> seq) parts = seq;
                else parts = ParseMultiSelect(value.ToString() ?? "");
                return string.Join(", ", parts);
            }
            case VibeFieldType.Reference:
            {
                if (!field.ReferenceMulti) return value.ToString() ?? string.Empty;
                IEnumerable<string> ids;
                if (value is IEnumerable<string> seq) ids = seq;
                else ids = ParseMultiSelect(value.ToString() ?? "");
                return string.Join(", ", ids);
            }
            default:
                return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Strings match "1", "true", "yes" or "on" case-insensitively; unlike FromInput, "y" is not in
    /// the list, and types not listed give false.
    /// </summary>
    private static bool ToBool(object value) => value switch
    {
        bool b => b,
        long l => l != 0,
        int i => i != 0,
        double d => d != 0,
        string s => s.ToLowerInvariant() is "1" or "true" or "yes" or "on",
        _ => false,
    };

    /// <summary>
    /// A DateTimeOffset keeps its clock time and drops the offset; strings try relative words, then
    /// invariant round-trip parsing; anything else gives null, which callers store as null or
    /// render as empty text.
    /// </summary>
    private static DateTime? ToDateTime(object value) => value switch
    {
        DateTime d => d,
        DateTimeOffset dto => dto.DateTime,
        string s when VibeRelativeDates.TryResolve(s, out var rd) => rd,
        string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) => dt,
        _ => null,
    };
}
