/*
 * Checks and evaluates a small tree of query nodes against one record's fields, given as a map
 * from field name to JSON value. Validate only checks the tree's shape, with an optional list of
 * allowed field names. Evaluate repeats that check without the list and then walks the tree
 * recursively, with all and any cutting off early. Leaf operators read fields through GetField and
 * share ValuesEqual, CompareValues and TryParseUtcTimestamp. EvaluateNode relies on this
 * validation, because it uses Field, Clauses and the numeric Value of daysSince without checking
 * them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.Ontology;

/// <summary>
/// One query node: Op picks the operator, leaves name a Field, and all and any nodes hold Clauses.
/// A Value left at default has kind Undefined and is left out when written as JSON. CompareOp is
/// read only by daysSince.
/// </summary>
public sealed record ObjectPredicate(
    string Op,
    string? Field = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] JsonElement Value = default,
    IReadOnlyList<ObjectPredicate>? Clauses = null,
    string? CompareOp = null);

/// <summary>
/// Restricted structured predicate evaluator for object queries.
/// Fail-closed: unknown operators, limits overflow, or unsupported field reads are errors.
/// </summary>
public static class ObjectPredicateEvaluator
{
    /// <summary>
    /// The root counts as depth 1, so with a limit of 3 the deepest allowed tree is an all or any
    /// node, holding another all or any node, holding leaves.
    /// </summary>
    public const int MaxDepth = 3;
    /// <summary>
    /// Counts every node in the whole tree, logical nodes included, so an all node with 15 leaves
    /// reaches the limit exactly.
    /// </summary>
    public const int MaxClauses = 16;
    public const int MaxInValues = 64;

    /// <summary>Static validation only — enforce structure before touching the store.</summary>
    public static void Validate(ObjectPredicate predicate, IReadOnlySet<string>? allowedFields = null)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        var clauseCount = 0;
        // The counter is passed by ref through the whole recursion, so the clause limit applies to
        // the tree as a whole and not to each level.
        ValidateNode(predicate, depth: 1, ref clauseCount, allowedFields);
    }

    public static bool Evaluate(
        ObjectPredicate predicate,
        IReadOnlyDictionary<string, JsonElement> fields,
        DateTimeOffset? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        ArgumentNullException.ThrowIfNull(fields);
        // A caller can pass a fixed clock for repeatable daysSince results, and it is converted to
        // UTC before any age is computed.
        var now = (utcNow ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var clauseCount = 0;
        // Passing no allow-list means Evaluate never restricts field names, so a caller that needs
        // that must call Validate with its set first.
        ValidateNode(predicate, depth: 1, ref clauseCount, allowedFields: null);
        return EvaluateNode(predicate, fields, now);
    }

    /// <summary>
    /// GetField returns this JSON null for keys missing from the map, so an absent field and an
    /// explicit null behave the same in every operator.
    /// </summary>
    private static readonly JsonElement NullElement = JsonSerializer.SerializeToElement<object?>(null);

    private static void ValidateNode(ObjectPredicate node, int depth, ref int clauseCount, IReadOnlySet<string>? allowedFields)
    {
        // The depth is checked before the node is counted, so a node that is too deep fails on
        // depth even when the clause count is also exhausted.
        if (depth > MaxDepth)
            throw new InvalidOperationException($"Predicate depth exceeds maximum of {MaxDepth}.");

        // The counter is raised before the check, so the seventeenth node in walk order is the one
        // that throws.
        clauseCount++;
        if (clauseCount > MaxClauses)
            throw new InvalidOperationException($"Predicate clause count exceeds maximum of {MaxClauses}.");

        if (string.IsNullOrWhiteSpace(node.Op))
            throw new InvalidOperationException("Predicate op is required.");

        // Operator names are matched exactly and case-sensitively, so "EQ" falls through to
        // default and is rejected.
        switch (node.Op)
        {
            case "all":
            case "any":
                if (node.Field is not null)
                    throw new InvalidOperationException($"Logical predicate '{node.Op}' cannot specify a field.");
                if (node.Clauses is null || node.Clauses.Count == 0)
                    throw new InvalidOperationException($"Logical predicate '{node.Op}' requires at least one clause.");
                foreach (var child in node.Clauses)
                {
                    if (child is null)
                        throw new InvalidOperationException($"Logical predicate '{node.Op}' cannot contain null clauses.");
                    ValidateNode(child, depth + 1, ref clauseCount, allowedFields);
                }
                break;

            case "eq":
            case "neq":
            case "gt":
            case "gte":
            case "lt":
            case "lte":
                ValidateLeafHeader(node, allowedFields);
                // Only a missing Value is rejected, while an explicit JSON null is accepted, so
                // "eq" with null matches absent or null fields.
                if (node.Value.ValueKind == JsonValueKind.Undefined)
                    throw new InvalidOperationException($"Predicate '{node.Op}' requires a value.");
                break;

            case "in":
                ValidateLeafHeader(node, allowedFields);
                if (node.Value.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException("Predicate 'in' requires an array value.");
                // An empty array passes, and such an "in" node then never matches.
                if (node.Value.GetArrayLength() > MaxInValues)
                    throw new InvalidOperationException($"Predicate 'in' exceeds maximum of {MaxInValues} items.");
                break;

            case "isSet":
                ValidateLeafHeader(node, allowedFields);
                // Optional value defaults to true.
                if (node.Value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.True and not JsonValueKind.False)
                    throw new InvalidOperationException("Predicate 'isSet' accepts only an optional boolean value.");
                break;

            case "daysSince":
                ValidateLeafHeader(node, allowedFields);
                // The threshold must be a JSON number that reads as a finite double. The same
                // GetDouble call in EvaluateNode therefore cannot fail.
                if (node.Value.ValueKind != JsonValueKind.Number ||
                    !node.Value.TryGetDouble(out var threshold) || !double.IsFinite(threshold))
                    throw new InvalidOperationException("Predicate 'daysSince' requires a finite numeric threshold.");
                // A null CompareOp is allowed and is read as "gte" at evaluation time.
                if (node.CompareOp is not (null or "eq" or "gt" or "gte" or "lt" or "lte" or "neq"))
                    throw new InvalidOperationException($"Unsupported daysSince compareOp '{node.CompareOp}'.");
                break;

            default:
                throw new InvalidOperationException($"Unsupported predicate operator '{node.Op}'.");
        }
    }

    private static void ValidateLeafHeader(ObjectPredicate node, IReadOnlySet<string>? allowedFields)
    {
        if (string.IsNullOrWhiteSpace(node.Field))
            throw new InvalidOperationException($"Predicate '{node.Op}' requires a field.");
        // Leaves may carry Clauses that are null or empty, but not clauses with items.
        if (node.Clauses is { Count: > 0 })
            throw new InvalidOperationException($"Leaf predicate '{node.Op}' cannot have child clauses.");
        // Membership uses the set's own comparer, so whether a field name's case matters depends
        // on the set the caller builds.
        if (allowedFields is not null && !allowedFields.Contains(node.Field))
            throw new InvalidOperationException($"Unknown predicate field '{node.Field}'.");
    }

    private static bool EvaluateNode(ObjectPredicate node, IReadOnlyDictionary<string, JsonElement> fields, DateTimeOffset utcNow)
    {
        switch (node.Op)
        {
            case "all":
                // Clauses cannot be null here, because validation required at least one clause. A
                // child that is false stops the loop early.
                foreach (var child in node.Clauses!)
                {
                    if (!EvaluateNode(child, fields, utcNow))
                        return false;
                }
                return true;

            case "any":
                foreach (var child in node.Clauses!)
                {
                    if (EvaluateNode(child, fields, utcNow))
                        return true;
                }
                return false;

            case "isSet":
            {
                // A field counts as set when it is neither null nor missing and is not a blank
                // string. So "  " is unset, while 0, false and [] are set.
                var present = GetField(fields, node.Field!).ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
                              && !(GetField(fields, node.Field!).ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(GetField(fields, node.Field!).GetString()));
                // A missing Value and true both ask for a set field, and only an explicit false
                // asks for an unset one.
                var expected = node.Value.ValueKind == JsonValueKind.False ? false : true;
                return present == expected;
            }

            case "eq":
            {
                var left = GetField(fields, node.Field!);
                return ValuesEqual(left, node.Value);
            }

            case "neq":
            {
                var left = GetField(fields, node.Field!);
                // A missing field compared with a non-null value is unequal, so "neq" matches
                // records that lack the field.
                return !ValuesEqual(left, node.Value);
            }

            case "gt":
            case "gte":
            case "lt":
            case "lte":
            {
                var left = GetField(fields, node.Field!);
                return CompareValues(left, node.Value, node.Op);
            }

            case "in":
            {
                var left = GetField(fields, node.Field!);
                // Each item in the array goes through ValuesEqual, so a null item matches records
                // where the field is missing.
                foreach (var candidate in node.Value.EnumerateArray())
                {
                    if (ValuesEqual(left, candidate))
                        return true;
                }
                return false;
            }

            case "daysSince":
            {
                var raw = GetField(fields, node.Field!);
                // A field that is not a string, or does not parse as a timestamp, makes daysSince
                // false for every CompareOp, "neq" included.
                if (!TryParseUtcTimestamp(raw, out var observed))
                    return false;
                // The result is fractional days. For example, a time observed ten and a half days
                // ago gives 10.5, which passes a threshold of 7 under the default "gte". A
                // timestamp in the future gives a negative age.
                var actual = (utcNow - observed).TotalDays;
                var threshold = node.Value.GetDouble();
                var op = node.CompareOp ?? "gte";
                return CompareDoubles(actual, threshold, op);
            }

            default:
                // Validation should already prevent this path.
                return false;
        }
    }

    private static JsonElement GetField(IReadOnlyDictionary<string, JsonElement> fields, string field)
        => fields.TryGetValue(field, out var value) ? value : NullElement;

    /// <summary>
    /// Equality is decided by value kind. Missing and null values match only each other, numbers
    /// and strings are compared by value, and any other pair goes to DeepEquals.
    /// </summary>
    public static bool ValuesEqual(JsonElement left, JsonElement right)
    {
        bool leftMissing = left.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        bool rightMissing = right.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;

        // null ≡ null and undefined ≡ null (JSON missing fields)
        if (leftMissing || rightMissing)
            return leftMissing == rightMissing;

        // Decimal comparison comes first, so 1.0 and 1 are equal. Numbers outside decimal range,
        // such as 1e300, fall back to double comparison.
        if (left.ValueKind == JsonValueKind.Number && right.ValueKind == JsonValueKind.Number)
        {
            if (left.TryGetDecimal(out var l) && right.TryGetDecimal(out var r))
                return l == r;
            if (left.TryGetDouble(out var ld) && right.TryGetDouble(out var rd))
                return ld.Equals(rd);
        }

        // The comparison is case-sensitive and has no culture rules, so "Open" and "open" are
        // unequal.
        if (left.ValueKind == JsonValueKind.String && right.ValueKind == JsonValueKind.String)
            return string.Equals(left.GetString(), right.GetString(), StringComparison.Ordinal);

        // True and false are separate value kinds, so they are brought together here before
        // comparing.
        if (left.ValueKind is JsonValueKind.True or JsonValueKind.False &&
            right.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return left.GetBoolean() == right.GetBoolean();

        // Arrays, objects and mixed kinds end up here. Different kinds never match, so the number
        // 1 and the string "1" are unequal.
        return JsonElement.DeepEquals(left, right);
    }

    private static bool CompareValues(JsonElement left, JsonElement right, string op)
    {
        // A missing or null value on either side makes every ordering test false, including "lte".
        if (left.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ||
            right.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return false;

        int cmp;
        if (left.ValueKind == JsonValueKind.Number && right.ValueKind == JsonValueKind.Number)
        {
            // Decimal comparison comes first. Double comparison is used only when both values are
            // finite, and any other pair of numbers cannot be ordered.
            if (left.TryGetDecimal(out var l) && right.TryGetDecimal(out var r))
                cmp = l.CompareTo(r);
            else if (left.TryGetDouble(out var ld) && right.TryGetDouble(out var rd) &&
                     double.IsFinite(ld) && double.IsFinite(rd))
                cmp = ld.CompareTo(rd);
            else
                return false;
        }
        else if (left.ValueKind == JsonValueKind.String && right.ValueKind == JsonValueKind.String)
        {
            // Try ISO timestamps / dates first; fall back to ordinal string compare.
            if (TryParseUtcTimestamp(left, out var lt) && TryParseUtcTimestamp(right, out var rt))
                cmp = lt.CompareTo(rt);
            else
                cmp = string.CompareOrdinal(left.GetString(), right.GetString());
        }
        else
        {
            // Booleans, arrays, objects and mixed kinds have no order, so every test on them
            // returns false.
            return false;
        }

        // Any operator besides the four orderings returns false. Only gt, gte, lt and lte reach
        // this point.
        return op switch
        {
            "gt" => cmp > 0,
            "gte" => cmp >= 0,
            "lt" => cmp < 0,
            "lte" => cmp <= 0,
            _ => false
        };
    }

    /// <summary>
    /// Ages in days are compared here. "eq" and "neq" use a tolerance of 1e-9 days, and any other
    /// CompareOp returns false.
    /// </summary>
    private static bool CompareDoubles(double left, double right, string op) => op switch
    {
        "gt" => left > right,
        "gte" => left >= right,
        "lt" => left < right,
        "lte" => left <= right,
        "eq" => Math.Abs(left - right) < 1e-9,
        "neq" => Math.Abs(left - right) >= 1e-9,
        _ => false
    };

    private static bool TryParseUtcTimestamp(JsonElement element, [NotNullWhen(true)] out DateTimeOffset utc)
    {
        utc = default;
        if (element.ValueKind != JsonValueKind.String)
            return false;
        var raw = element.GetString();
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // A plain date such as "yyyy-MM-dd" is read as midnight UTC on that day, so it can be
        // compared with full timestamps.
        if (DateOnly.TryParseExact(raw, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dateOnly))
        {
            utc = new DateTimeOffset(dateOnly.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), TimeSpan.Zero);
            return true;
        }
        // Other strings are parsed with invariant culture. A timestamp with an offset is shifted
        // to UTC, and one without an offset is taken as UTC.
        return DateTimeOffset.TryParse(
            raw,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out utc);
    }
}
