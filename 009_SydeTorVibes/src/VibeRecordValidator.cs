/*
 * Checks a submitted record against its app schema, turning raw inputs into typed values and
 * collecting per-field error messages. ValidateAndCoerce handles each schema field in turn: it
 * converts the value through Coerce, fills in defaults, then applies the required, option-list and
 * min/max or pattern checks. ApplyRecordRules then runs cross-field comparison and
 * conditional-required rules over the dictionary built so far. The record's Values are replaced
 * only when the result reports valid. TitleOf separately produces the display title for a record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

/// <summary>Validates and coerces submitted field values against the schema.</summary>
public static class VibeRecordValidator
{
    /// <summary>
    /// The coerced dictionary holds only the fields processed here, so on success any keys that are
    /// computed or not in the schema are dropped from record.Values. On failure the record is left
    /// untouched.
    /// </summary>
    public static VibeValidationResult ValidateAndCoerce(VibeAppSchema schema, VibeRecord record)
    {
        var result = new VibeValidationResult();
        var coerced = new Dictionary<string, object?>();

        foreach (var field in schema.Fields)
        {
            if (field.IsComputed) continue;

            // A missing key leaves raw null, which Coerce passes through as null, so absent and
            // explicitly null inputs are treated the same.
            record.Values.TryGetValue(field.Name, out var raw);
            object? value;
            try
            {
                value = Coerce(field, raw);
            }
            catch (FormatException ex)
            {
                // A conversion failure becomes this field's error, and the field is left out of
                // coerced, so record rules will not see it.
                result.Add(field.Name, ex.Message);
                continue;
            }

            // Auto-number fields skip defaults, required, option and constraint checks and are
            // stored exactly as coerced, even when null.
            if (field.IsAutoNumber)
            {
                coerced[field.Name] = value;
                continue;
            }

            // A default is used only for a blank value. If the default itself fails to parse, the
            // exception is swallowed and the value stays blank, so a required field still reports
            // an error.
            if (IsBlank(value) && !string.IsNullOrWhiteSpace(field.DefaultValue))
            {
                try
                {
                    value = VibeValueCoercion.FromInput(field, field.DefaultValue);
                }
                catch (FormatException) { }
            }

            if (field.Required && IsBlank(value))
            {
                result.Add(field.Name, $"{field.Label} is required.");
                continue;
            }

            // Option membership ignores case, but the value keeps the casing it was submitted
            // with. For example, with options Red and Blue, "red" passes and is stored as "red".
            // The blank guard lets an empty, non-required select through.
            if (field.Type == VibeFieldType.Select && value is string s && field.Options.Count > 0)
            {
                if (!field.Options.Contains(s, StringComparer.OrdinalIgnoreCase) && !IsBlank(value))
                {
                    result.Add(field.Name, $"{field.Label} must be one of: {string.Join(", ", field.Options)}.");
                    continue;
                }
            }

            // Every unknown entry is listed in a single message. For example, with options A and
            // B, the input [A, C, D] yields "has invalid options: C, D".
            if (field.Type == VibeFieldType.MultiSelect && value is IEnumerable<string> many && field.Options.Count > 0)
            {
                var bad = many.Where(v => !field.Options.Contains(v, StringComparer.OrdinalIgnoreCase)).ToList();
                if (bad.Count > 0)
                {
                    result.Add(field.Name, $"{field.Label} has invalid options: {string.Join(", ", bad)}.");
                    continue;
                }
            }

            // Constraints run only on non-blank values, so an empty optional field never fails a
            // min or pattern check.
            if (!IsBlank(value) && !TryValidateConstraints(field, value, out var constraintError))
            {
                result.Add(field.Name, constraintError!);
                continue;
            }

            coerced[field.Name] = value;
        }

        // This must run after the loop, because rules read values from coerced. Fields that failed
        // earlier are absent there, so rules involving them are skipped rather than stacking a
        // second error.
        ApplyRecordRules(schema, coerced, result);

        if (result.IsValid)
            record.Values = coerced;
        return result;
    }

    private static void ApplyRecordRules(
        VibeAppSchema schema,
        Dictionary<string, object?> coerced,
        VibeValidationResult result)
    {
        if (schema.RecordRules.Count == 0) return;

        foreach (var rule in schema.RecordRules)
        {
            if (rule == null) continue;
            // Rules naming a missing or non-stored field are ignored silently.
            var field = ResolveStoredField(schema, rule.Field);
            if (field == null) continue;

            if (rule.Kind == VibeRecordRuleKind.Comparison)
            {
                var other = ResolveStoredField(schema, rule.OtherField);
                // A rule comparing a field with itself is skipped.
                if (other == null || string.Equals(other.Name, field.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                coerced.TryGetValue(field.Name, out var thisVal);
                coerced.TryGetValue(other.Name, out var otherVal);

                // Only compare when both sides have a concrete value.
                if (IsBlank(thisVal) || IsBlank(otherVal))
                    continue;

                // Values of incompatible kinds, or values that cannot be read as dates or numbers,
                // make the rule pass by default.
                if (!TryCompare(field, other, thisVal, otherVal, out var cmp))
                    continue;

                // cmp is this field relative to the other field. For example, with Op
                // GreaterOrEqual, this field 5 and the other 8, cmp is negative, so ok is false.
                // Unknown operators always pass.
                var ok = rule.Op switch
                {
                    VibeFilterOp.GreaterThan     => cmp > 0,
                    VibeFilterOp.LessThan        => cmp < 0,
                    VibeFilterOp.GreaterOrEqual  => cmp >= 0,
                    VibeFilterOp.LessOrEqual     => cmp <= 0,
                    VibeFilterOp.NotEquals       => cmp != 0,
                    VibeFilterOp.Equals          => cmp == 0,
                    _ => true,
                };

                if (!ok)
                {
                    // A custom rule message takes priority. The error is always attached to
                    // rule.Field, not to the other field.
                    var message = !string.IsNullOrWhiteSpace(rule.Message)
                        ? rule.Message!
                        : $"{field.Label} must be {ComparePhraseFor(field, rule.Op)} {other.Label}.";
                    result.Add(field.Name, message);
                }
            }
            else if (rule.Kind == VibeRecordRuleKind.RequireWhen)
            {
                var when = ResolveStoredField(schema, rule.WhenField);
                if (when == null) continue;
                coerced.TryGetValue(when.Name, out var whenVal);
                // The condition is tested against the coerced value of the controlling field. If
                // that field failed validation, its value reads as null.
                if (!ConditionHolds(when, rule.WhenOp, rule.WhenValue, whenVal))
                    continue;

                // A field missing from coerced has already reported its own error or was skipped,
                // so no second message is added.
                if (!coerced.TryGetValue(field.Name, out var thisVal))
                    continue;
                if (!IsBlank(thisVal))
                    continue;

                var message = !string.IsNullOrWhiteSpace(rule.Message)
                    ? rule.Message!
                    : $"{field.Label} is required when {DescribeCondition(when, rule.WhenOp, rule.WhenValue)}.";
                result.Add(field.Name, message);
            }
        }
    }

    private static VibeField? ResolveStoredField(VibeAppSchema schema, string? name)
    {
        // Returns null for blank names, unknown fields and non-stored fields, and every caller
        // treats null as "skip this rule".
        if (string.IsNullOrWhiteSpace(name)) return null;
        var f = schema.Field(name);
        return f is null || !f.IsStored ? null : f;
    }

    /// <summary>
    /// Compare two coerced values honouring each side's declared type.
    /// Dates compare as DateTime, truncated to the calendar date when either side is a Date field.
    /// Numbers compare numerically; other same-kind values compare as case-insensitive text.
    /// </summary>
    private static bool TryCompare(VibeField fieldA, VibeField fieldB, object? a, object? b, out int cmp)
    {
        static bool IsDateType(VibeField f) =>
            f.Type is VibeFieldType.Date or VibeFieldType.DateTime;
        static bool IsNumericType(VibeField f) =>
            f.Type is VibeFieldType.Number or VibeFieldType.Integer or VibeFieldType.Currency or VibeFieldType.Percent or VibeFieldType.Rating;

        cmp = 0;

        if (IsDateType(fieldA) && IsDateType(fieldB))
        {
            // Coercion is expected to produce DateTime for these field types. Anything else makes
            // the pair incomparable.
            if (a is not DateTime da || b is not DateTime db) return false;
            // A "Date" field is conceptually whole-day: compare at midnight.
            if (fieldA.Type == VibeFieldType.Date || fieldB.Type == VibeFieldType.Date)
            {
                // Truncating both sides lets a DateTime of 14:30 equal a Date on the same day,
                // instead of counting as later.
                da = da.Date;
                db = db.Date;
            }
            cmp = da.CompareTo(db);
            return true;
        }

        if (IsNumericType(fieldA) && IsNumericType(fieldB))
        {
            // Mixed numeric representations, such as long versus double, are compared after
            // converting both to double.
            var na = ToDouble(a);
            var nb = ToDouble(b);
            if (na == null || nb == null) return false;
            cmp = na.Value.CompareTo(nb.Value);
            return true;
        }

        // Mixed kinds are not comparable; otherwise fall back to case-insensitive text comparison.
        if (IsDateType(fieldA) != IsDateType(fieldB) || IsNumericType(fieldA) != IsNumericType(fieldB))
            return false;

        // This is reached only when both fields share the same non-date, non-numeric kind. The
        // caller has already ruled out null values.
        cmp = string.Compare(a!.ToString(), b!.ToString(), StringComparison.OrdinalIgnoreCase);
        return true;
    }

    private static bool ConditionHolds(VibeField when, VibeFilterOp op, string? expected, object? actual)
    {
        // The condition text is matched against both the stored value and its display form, so
        // either spelling in a rule works.
        var display = actual != null ? VibeValueCoercion.ToDisplay(when, actual) ?? string.Empty : string.Empty;
        var raw = actual?.ToString() ?? string.Empty;
        var want = expected?.Trim() ?? string.Empty;

        bool TextMatches() =>
            string.Equals(raw.Trim(), want, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(display.Trim(), want, StringComparison.OrdinalIgnoreCase);

        // IsFalse holds for null and blank values, while NotEquals and Contains are false for
        // blank values. Every other operator falls back to text equality.
        return op switch
        {
            VibeFilterOp.IsEmpty    => IsBlank(actual),
            VibeFilterOp.IsNotEmpty => !IsBlank(actual),
            VibeFilterOp.IsTrue     => actual is bool b && b || raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1",
            VibeFilterOp.IsFalse    => actual is not true && !raw.Equals("true", StringComparison.OrdinalIgnoreCase) && raw != "1",
            VibeFilterOp.NotEquals  => !IsBlank(actual) && !TextMatches(),
            VibeFilterOp.Contains   => !IsBlank(actual) && (raw.Contains(want, StringComparison.OrdinalIgnoreCase) || display.Contains(want, StringComparison.OrdinalIgnoreCase)),
            _ => !IsBlank(actual) && TextMatches(),
        };
    }

    /// <summary>
    /// Builds the human wording for each operator that ConditionHolds supports, with an "is" phrase
    /// as the fallback.
    /// </summary>
    private static string DescribeCondition(VibeField when, VibeFilterOp op, string? value) => op switch
    {
        VibeFilterOp.IsEmpty    => $"{when.Label} is empty",
        VibeFilterOp.IsNotEmpty => $"{when.Label} is filled",
        VibeFilterOp.IsTrue     => $"{when.Label} is checked",
        VibeFilterOp.IsFalse    => $"{when.Label} is unchecked",
        VibeFilterOp.NotEquals  => $"{when.Label} is not “{value}”",
        VibeFilterOp.Contains   => $"{when.Label} contains “{value}”",
        _                       => $"{when.Label} is “{value}”",
    };

    /// <summary>
    /// Date fields read as "on or after" / "before" and similar; numeric fields read as "at least" / "at most";
    /// everything else uses the generic phrase.
    /// </summary>
    private static string ComparePhraseFor(VibeField field, VibeFilterOp op)
    {
        var dateish = field.Type is VibeFieldType.Date or VibeFieldType.DateTime;
        // Integer is not in this list, so Integer fields use the generic phrase from
        // VibeRecordRule.ComparePhrase.
        var numeric = field.Type is VibeFieldType.Number or VibeFieldType.Currency or VibeFieldType.Percent or VibeFieldType.Rating;
        return op switch
        {
            VibeFilterOp.GreaterOrEqual => dateish ? "on or after" : numeric ? "at least" : VibeRecordRule.ComparePhrase(op),
            VibeFilterOp.LessOrEqual    => dateish ? "on or before" : numeric ? "at most" : VibeRecordRule.ComparePhrase(op),
            VibeFilterOp.GreaterThan    => dateish ? "after" : VibeRecordRule.ComparePhrase(op),
            VibeFilterOp.LessThan       => dateish ? "before" : VibeRecordRule.ComparePhrase(op),
            _ => VibeRecordRule.ComparePhrase(op),
        };
    }

    private static object? Coerce(VibeField field, object? rawValue)
    {
        if (rawValue is null)
            return null;

        // String lists are kept as lists only for multi-select or multi-reference fields. Any
        // other non-string value is passed to FromInput as its ToString text.
        return rawValue switch
        {
            string s => VibeValueCoercion.FromInput(field, s),
            IEnumerable<string> list when field.Type == VibeFieldType.MultiSelect || field is { Type: VibeFieldType.Reference, ReferenceMulti: true } => list.ToList(),
            _ => VibeValueCoercion.FromInput(field, rawValue.ToString()),
        };
    }

    private static bool TryValidateConstraints(VibeField field, object? value, out string? error)
    {
        error = null;

        // Min and Max are inclusive bounds. For example, with Min 1, an input of 0.5 fails with
        // "at least 1" and an input of 1 passes. A value that cannot be read as a number skips the
        // bounds check.
        if (field.Type is VibeFieldType.Number or VibeFieldType.Integer or VibeFieldType.Currency or VibeFieldType.Percent or VibeFieldType.Rating)
        {
            if (field.Min.HasValue || field.Max.HasValue)
            {
                var n = ToDouble(value);
                if (n != null)
                {
                    if (field.Min.HasValue && n < field.Min.Value)
                    {
                        error = $"{field.Label} must be at least {FormatBound(field.Min.Value)}.";
                        return false;
                    }
                    if (field.Max.HasValue && n > field.Max.Value)
                    {
                        error = $"{field.Label} must be at most {FormatBound(field.Max.Value)}.";
                        return false;
                    }
                }
            }
        }

        if (field.Type is VibeFieldType.Text or VibeFieldType.LongText or VibeFieldType.Email or VibeFieldType.Url or VibeFieldType.Phone)
        {
            if (!string.IsNullOrWhiteSpace(field.Pattern) && value is string s)
            {
                Regex? regex = null;
                try
                {
                    // The regex is built on every call, with a 250 ms match timeout.
                    regex = new Regex(field.Pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
                }
                catch (ArgumentException)
                {
                    // An invalid admin-authored pattern is ignored rather than blocking all saves.
                }

                if (regex != null)
                {
                    bool match;
                    try
                    {
                        match = regex.IsMatch(s);
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        // A match that times out counts as passing, so a slow pattern does not
                        // block the save.
                        match = true;
                    }

                    if (!match)
                    {
                        error = !string.IsNullOrWhiteSpace(field.PatternMessage)
                            ? field.PatternMessage
                            : $"{field.Label} is not in the expected format.";
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Types other than double, long and int are parsed from their text using invariant culture.
    /// Text that cannot be parsed gives null, which makes bounds checks and comparisons skip.
    /// </summary>
    private static double? ToDouble(object? value) => value switch
    {
        null => null,
        double d => d,
        long l => l,
        int i => i,
        _ => double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
    };

    /// <summary>
    /// Shows up to four decimals and trims trailing zeros, using the current culture. For example,
    /// 2.50000 shows as "2.5".
    /// </summary>
    private static string FormatBound(double v) => v.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Only null, whitespace-only strings and empty string lists are blank. Values such as 0 or
    /// false count as filled, so a required checkbox holding false passes.
    /// </summary>
    private static bool IsBlank(object? value) =>
        value switch
        {
            null => true,
            string s => string.IsNullOrWhiteSpace(s),
            System.Collections.Generic.IEnumerable<string> list => !list.Any(),
            _ => false,
        };

    /// <summary>
    /// Returns "(untitled)" in three cases: no title field resolves, its value is missing or null,
    /// or the display text is blank. If the field lookup fails, the value's ToString is used
    /// instead.
    /// </summary>
    public static string TitleOf(VibeAppSchema schema, VibeRecord record)
    {
        var titleFieldName = schema.ResolveTitleField();
        if (titleFieldName != null && record.Values.TryGetValue(titleFieldName, out var value) && value is not null)
        {
            var field = schema.Field(titleFieldName);
            var display = field != null ? VibeValueCoercion.ToDisplay(field, value) : value.ToString();
            if (!string.IsNullOrWhiteSpace(display))
                return display!;
        }

        return "(untitled)";
    }
}
