using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

/// <summary>
/// Builds the SQL that reads one entity's record table (aliased <c>t</c>): a select list with a value per field (computed
/// fields as SQL expressions), the WHERE clause of a <see cref="VibeQuery"/> with every value bound as a parameter, and the
/// ORDER BY. Field names only reach the SQL as quoted identifiers of fields the schema declares.
/// </summary>
internal sealed class VibeRecordSql
{
    private static readonly Regex FormulaToken = new(
        @"\G\s*(?:(?<num>\d+(?:\.\d+)?)|\{(?<ref>[^{}]+)\}|\[(?<ref>[^\[\]]+)\]|(?<ref>[A-Za-z_][A-Za-z0-9_]*)|(?<op>[-+*/()]))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly VibeAppDefinition _app;
    private readonly string _appTable;
    private readonly SqliteCommand _cmd;
    private int _param;

    public VibeRecordSql(VibeAppDefinition app, VibeAppSchema entity, string appTable, SqliteCommand cmd)
    {
        _app = app;
        Entity = entity;
        _appTable = appTable;
        _cmd = cmd;
        Table = SqliteVibeStore.EntityTable(app, entity, appTable);
    }

    public VibeAppSchema Entity { get; }

    /// <summary>The entity's record table name (unquoted).</summary>
    public string Table { get; }

    /// <summary><c>SELECT t._id, …fields… FROM table t</c>, read back by <see cref="Read"/>.</summary>
    public string Select() =>
        "SELECT t." + SqliteVibeStore.Q(SqliteVibeStore.IdColumn)
        + string.Concat(Entity.Fields.Select(f => ", " + Expr(f)))
        + " FROM " + SqliteVibeStore.Q(Table) + " t";

    public VibeRecord Read(SqliteDataReader r)
    {
        var record = new VibeRecord { Id = r.GetString(0), EntityId = Entity.EntityId };
        for (var i = 0; i < Entity.Fields.Count; i++)
        {
            var field = Entity.Fields[i];
            var raw = r.IsDBNull(i + 1) ? null : r.GetValue(i + 1);
            record.Values[field.Name] = field.IsComputed ? AsNumber(raw) : FromStorage(field, raw);
        }
        return record;
    }

    /// <summary>The SQL value of a field: its column, or for a computed field its formula or roll-up (NULL when it can't be computed).</summary>
    public string Expr(VibeField field)
    {
        if (field.IsStored) return "t." + SqliteVibeStore.Q(field.Name);
        var spec = field.Compute;
        return spec?.Kind switch
        {
            VibeComputeKind.Formula => Formula(spec.Expression) ?? "NULL",
            VibeComputeKind.Rollup => Rollup(spec) ?? "NULL",
            _ => "NULL",
        };
    }

    /// <summary>The WHERE clause (with its leading keyword) of <paramref name="query"/>; empty when nothing filters.</summary>
    public string Where(VibeQuery? query, params string[] extra)
    {
        var parts = new List<string>(extra);
        if (query is not null)
        {
            if (!string.IsNullOrWhiteSpace(query.Search)) parts.Add(Search(query.Search));
            foreach (var filter in query.Filters)
            {
                if (filter is not null && Condition(filter) is { } condition) parts.Add(condition);
            }
        }
        return parts.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", parts);
    }

    /// <summary>ORDER BY the query's sort field, then its sort chain, then insertion order.</summary>
    public string OrderBy(VibeQuery? query)
    {
        var keys = new List<(string Field, bool Descending)>();
        if (!string.IsNullOrWhiteSpace(query?.SortField)) keys.Add((query.SortField!, query.SortDescending));
        keys.AddRange(query?.Sorts.Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Field)).Select(s => (s.Field, s.Descending)) ?? []);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = new List<string>();
        foreach (var (name, descending) in keys)
        {
            var field = Entity.Field(name);
            if (field is null || !used.Add(field.Name)) continue;
            var collate = field.IsStored && field.SqlType == "TEXT" ? " COLLATE NOCASE" : string.Empty;
            parts.Add(Expr(field) + collate + (descending ? " DESC" : " ASC"));
        }
        parts.Add("t.rowid");
        return " ORDER BY " + string.Join(", ", parts);
    }

    /// <summary>Binds <paramref name="value"/> as a new parameter and returns its name.</summary>
    public string Param(object? value)
    {
        var name = "$p" + (_param++).ToString(CultureInfo.InvariantCulture);
        _cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return name;
    }

    private string Search(string text)
    {
        var fields = Entity.Fields
            .Where(f => f.IsStored && f.SqlType == "TEXT" && f.Type is not (VibeFieldType.Reference or VibeFieldType.Attachment or VibeFieldType.Date or VibeFieldType.DateTime))
            .ToList();
        if (fields.Count == 0) return "0";
        var p = Param(VibeLikePatterns.Contains(text.Trim(), escapeBrackets: false));
        return "(" + string.Join(" OR ", fields.Select(f => Expr(f) + " LIKE " + p + VibeLikePatterns.EscapeClause)) + ")";
    }

    /// <summary>
    /// One filter as SQL, or null when it names no field of the entity (a view saved before the field went away). Values
    /// are coerced to the field's stored form, so relative dates such as <c>@today</c> compare as dates; a value the field
    /// can't hold matches nothing. Multi-value fields (multi-select, multi-target references) match on their elements.
    /// </summary>
    private string? Condition(VibeViewFilter filter)
    {
        var field = Entity.Field(filter.Field);
        if (field is null) return null;
        var x = Expr(field);
        var multi = field.Type == VibeFieldType.MultiSelect || (field.Type == VibeFieldType.Reference && field.ReferenceMulti);
        var raw = filter.Value?.Trim();
        var empty = $"({x} IS NULL OR {x} = '' OR {x} = '[]')";

        switch (filter.Op)
        {
            case VibeFilterOp.IsEmpty: return empty;
            case VibeFilterOp.IsNotEmpty: return "NOT " + empty;
            case VibeFilterOp.IsTrue: return $"COALESCE({x}, 0) <> 0";
            case VibeFilterOp.IsFalse: return $"COALESCE({x}, 0) = 0";
            case VibeFilterOp.Contains:
                if (string.IsNullOrEmpty(raw)) return null;
                var like = Param(VibeLikePatterns.Contains(raw, escapeBrackets: false));
                return multi ? Element(x, "j.value LIKE " + like + VibeLikePatterns.EscapeClause) : $"{x} LIKE {like}{VibeLikePatterns.EscapeClause}";
        }

        if (string.IsNullOrEmpty(raw))
        {
            return filter.Op switch
            {
                VibeFilterOp.Equals or VibeFilterOp.EqualsCaseInsensitive => empty,
                VibeFilterOp.NotEquals => "NOT " + empty,
                _ => null,
            };
        }

        if (multi)
        {
            var p = Param(raw);
            return filter.Op switch
            {
                VibeFilterOp.Equals or VibeFilterOp.EqualsCaseInsensitive => Element(x, $"j.value = {p} COLLATE NOCASE"),
                VibeFilterOp.NotEquals => "NOT " + Element(x, $"j.value = {p} COLLATE NOCASE"),
                _ => "0",
            };
        }

        var value = FilterValue(field, raw);
        if (value is null) return filter.Op == VibeFilterOp.NotEquals ? null : "0";
        var v = Param(value);
        // Select options match ignoring case, as the record validator accepts them.
        var nocase = filter.Op == VibeFilterOp.EqualsCaseInsensitive || field.Type == VibeFieldType.Select ? " COLLATE NOCASE" : string.Empty;
        return filter.Op switch
        {
            VibeFilterOp.Equals or VibeFilterOp.EqualsCaseInsensitive => $"{x} = {v}{nocase}",
            VibeFilterOp.NotEquals => $"({x} IS NULL OR {x} <> {v}{nocase})",
            VibeFilterOp.GreaterThan => $"{x} > {v}",
            VibeFilterOp.LessThan => $"{x} < {v}",
            VibeFilterOp.GreaterOrEqual => $"{x} >= {v}",
            VibeFilterOp.LessOrEqual => $"{x} <= {v}",
            _ => null,
        };
    }

    private static string Element(string x, string condition) =>
        $"(CASE WHEN json_valid({x}) THEN EXISTS (SELECT 1 FROM json_each({x}) j WHERE {condition}) ELSE 0 END)";

    private static object? FilterValue(VibeField field, string raw)
    {
        if (field.IsComputed)
        {
            return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var number) ? number : null;
        }
        try
        {
            return VibeValueCoercion.ToStorageForFilter(field, VibeValueCoercion.FromInput(field, raw));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A same-entity formula (e.g. <c>price * quantity</c>, <c>{Unit price} * 1.2</c>) as SQL arithmetic over the numeric
    /// stored fields it names; null when it names anything else or isn't a well-formed expression.
    /// </summary>
    private string? Formula(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return null;
        var sql = new StringBuilder("(");
        var expectOperand = true;
        var depth = 0;
        var pos = 0;
        while (pos < expression.Length)
        {
            if (string.IsNullOrWhiteSpace(expression[pos..])) break;
            var m = FormulaToken.Match(expression, pos);
            if (!m.Success || m.Length == 0) return null;
            pos += m.Length;
            if (m.Groups["num"].Success || m.Groups["ref"].Success)
            {
                if (!expectOperand) return null;
                if (m.Groups["num"].Success)
                {
                    sql.Append(Param(double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture)));
                }
                else
                {
                    var name = m.Groups["ref"].Value.Trim();
                    var field = Entity.Field(name) ?? Entity.Fields.FirstOrDefault(f => string.Equals(f.Label, name, StringComparison.OrdinalIgnoreCase));
                    if (field is null || !field.IsStored || field.Type is not (VibeFieldType.Number or VibeFieldType.Integer
                            or VibeFieldType.Currency or VibeFieldType.Percent or VibeFieldType.Rating or VibeFieldType.Boolean))
                    {
                        return null;
                    }
                    sql.Append("CAST(").Append(Expr(field)).Append(" AS REAL)");
                }
                expectOperand = false;
                continue;
            }
            var op = m.Groups["op"].Value;
            switch (op)
            {
                case "(" when expectOperand: depth++; break;
                case ")" when !expectOperand && depth > 0: depth--; break;
                case "+" or "-": expectOperand = true; break;
                case "*" or "/" when !expectOperand: expectOperand = true; break;
                default: return null;
            }
            sql.Append(' ').Append(op).Append(' ');
        }
        return expectOperand || depth != 0 ? null : sql.Append(')').ToString();
    }

    /// <summary>A roll-up as a correlated sub-query over the child entity's records that point at this record.</summary>
    private string? Rollup(VibeComputeSpec spec)
    {
        var child = _app.Entities.FirstOrDefault(e => string.Equals(e.EntityId, spec.RollupEntityId, StringComparison.OrdinalIgnoreCase));
        var match = child?.Field(spec.RollupMatchField ?? string.Empty);
        if (child is null || match is null || !match.IsStored) return null;
        var m = "c." + SqliteVibeStore.Q(match.Name);
        var id = "t." + SqliteVibeStore.Q(SqliteVibeStore.IdColumn);
        var link = match.ReferenceMulti
            ? $"(CASE WHEN json_valid({m}) THEN EXISTS (SELECT 1 FROM json_each({m}) j WHERE j.value = {id}) ELSE 0 END)"
            : $"{m} = {id}";
        string aggregate;
        if (spec.RollupAggregate == VibeAggregate.Count)
        {
            aggregate = "COUNT(*)";
        }
        else
        {
            var value = child.Field(spec.RollupValueField ?? string.Empty);
            if (value is null || !value.IsStored) return null;
            var v = "c." + SqliteVibeStore.Q(value.Name);
            aggregate = spec.RollupAggregate switch
            {
                VibeAggregate.Average => $"AVG({v})",
                VibeAggregate.Min => $"MIN({v})",
                VibeAggregate.Max => $"MAX({v})",
                _ => $"TOTAL({v})",
            };
        }
        var table = SqliteVibeStore.Q(SqliteVibeStore.EntityTable(_app, child, _appTable));
        return $"(SELECT {aggregate} FROM {table} c WHERE {link})";
    }

    private static object? FromStorage(VibeField field, object? raw)
    {
        try
        {
            return VibeValueCoercion.FromStorage(field, raw);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return raw?.ToString();
        }
    }

    private static object? AsNumber(object? raw) => raw switch
    {
        null => null,
        double d => d,
        long l => (double)l,
        _ => double.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null,
    };
}
