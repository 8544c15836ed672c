/*
 * Writes, reads, queries and counts an entity's records in that entity's own table, resolves
 * reference titles and computes grouped reports. Each call finds the table from AppTableAsync and
 * EntityTable. VibeRecordSql builds the SELECT and WHERE text, binds its parameters on the command
 * passed to it and reads rows back into records, so the command exists before its text is set.
 * Field values are written through VibeValueCoercion.ToStorage, and inserts read the record back
 * so callers see stored and computed values. A report is one GROUP BY query, and its groups are
 * then labelled and ordered in memory.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

public sealed partial class SqliteVibeStore
{
    /// <summary>
    /// Matches "name:field" or "name(field)" with optional spaces and an optional closing
    /// parenthesis. For example, "sum(amount)" gives agg "sum" and field "amount". A single word
    /// such as "sum" does not match.
    /// </summary>
    private static readonly Regex AggregateText = new(@"^\s*(?<agg>[A-Za-z]+)\s*[:(]\s*(?<field>[^)]+?)\s*\)?\s*$", RegexOptions.CultureInvariant);

    // ── Records ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Inserts the record's stored field values (a blank auto-number gets the entity's next number) and returns the
    /// stored record as it now reads, computed fields included.
    /// </summary>
    public Task<VibeRecord> InsertRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default, string? entityId = null) =>
        RunAsync(async c =>
        {
            // An explicit entityId wins over the entity the record names.
            var entity = app.Entity(entityId ?? record.EntityId);
            var table = EntityTable(app, entity, await AppTableAsync(c, app.Id, ct).ConfigureAwait(false));
            // A blank id gets a new GUID in "n" form (32 hex digits, no hyphens). The caller's
            // record object is changed in place.
            if (string.IsNullOrWhiteSpace(record.Id)) record.Id = Guid.NewGuid().ToString("n");
            // The auto-number MAX reads and the insert share this transaction, so a failed insert
            // also discards the numbers that were read.
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Generated numbers are written into record.Values, so the caller's object carries
            // them too.
            foreach (var auto in entity.Fields.Where(f => f.IsAutoNumber && VibeAutoNumber.NeedsValue(f, record)))
            {
                record.Values[auto.Name] = await NextAutoNumberAsync(c, tx, table, auto, ct).ConfigureAwait(false);
            }

            // SQLite column names ignore case, so fields whose names differ only in case would
            // name one column twice. The first such field wins.
            var stored = entity.Fields.Where(f => f.IsStored).GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            var now = Stamp(DateTime.UtcNow);
            // The created and updated columns both get the same timestamp.
            var args = new List<(string, object?)> { ("$id", record.Id), ("$now", now) };
            for (var i = 0; i < stored.Count; i++)
            {
                // A stored field missing from Values leaves value null, and that null is passed to
                // ToStorage.
                record.Values.TryGetValue(stored[i].Name, out var value);
                // Parameters are numbered $v0, $v1 and so on by position, so a field name never
                // has to form a parameter name. Column names are quoted with Q.
                args.Add(("$v" + i.ToString(CultureInfo.InvariantCulture), VibeValueCoercion.ToStorage(stored[i], value)));
            }
            await ExecAsync(c, tx,
                $"INSERT INTO {Q(table)} ({Q(IdColumn)}, {Q(CreatedColumn)}, {Q(UpdatedColumn)}{string.Concat(stored.Select(f => ", " + Q(f.Name)))}) "
                + $"VALUES ($id, $now, $now{string.Concat(stored.Select((_, i) => ", $v" + i.ToString(CultureInfo.InvariantCulture)))})",
                ct, args.ToArray()).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The record is read back after the commit so the result shows the stored, coerced
            // values and the computed fields. It cannot be null because the row was just inserted.
            return (await ReadRecordAsync(c, app, entity, record.Id, ct).ConfigureAwait(false))!;
        }, ct);

    /// <summary>Writes the stored fields the record carries values for; fields it leaves out keep their values.</summary>
    public Task UpdateRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default, string? entityId = null) =>
        RunAsync(async c =>
        {
            var entity = app.Entity(entityId ?? record.EntityId);
            var table = EntityTable(app, entity, await AppTableAsync(c, app.Id, ct).ConfigureAwait(false));
            // Only fields present in Values are written. Absent fields keep their stored values.
            var stored = entity.Fields.Where(f => f.IsStored && record.Values.ContainsKey(f.Name))
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            var args = new List<(string, object?)> { ("$id", record.Id), ("$now", Stamp(DateTime.UtcNow)) };
            args.AddRange(stored.Select((f, i) => ("$v" + i.ToString(CultureInfo.InvariantCulture), VibeValueCoercion.ToStorage(f, record.Values[f.Name]))));
            // The updated column is bumped even when the record carries no stored field.
            var changed = await ExecAsync(c, null,
                $"UPDATE {Q(table)} SET {Q(UpdatedColumn)} = $now{string.Concat(stored.Select((f, i) => ", " + Q(f.Name) + " = $v" + i.ToString(CultureInfo.InvariantCulture)))} "
                + $"WHERE {Q(IdColumn)} = $id", ct, args.ToArray()).ConfigureAwait(false);
            // Zero affected rows means the id is not in the table. The method throws instead of
            // inserting.
            if (changed == 0) throw new InvalidOperationException("That record no longer exists.");
        }, ct);

    /// <summary>Deletes the record and its history.</summary>
    public Task DeleteRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null) =>
        RunAsync(async c =>
        {
            // Only the entityId parameter chooses the entity. Null goes to app.Entity(null).
            var entity = app.Entity(entityId);
            var table = EntityTable(app, entity, await AppTableAsync(c, app.Id, ct).ConfigureAwait(false));
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // The row and its history are deleted in one transaction, so neither is removed
            // without the other.
            await ExecAsync(c, tx, $"DELETE FROM {Q(table)} WHERE {Q(IdColumn)} = $id", ct, ("$id", recordId)).ConfigureAwait(false);
            await ExecAsync(c, tx, "DELETE FROM vibe_history WHERE app_id = $app AND entity_id = $entity AND record_id = $id", ct,
                ("$app", app.Id), ("$entity", entity.EntityId ?? string.Empty), ("$id", recordId)).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>The record, or null when the entity holds no record with that id.</summary>
    public Task<VibeRecord> GetRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null) =>
        RunAsync(c => ReadRecordAsync(c, app, app.Entity(entityId), recordId, ct), ct)!;

    /// <summary>
    /// The command starts with empty text because VibeRecordSql adds parameters to it while
    /// building the SQL. The text is assigned once the pieces exist.
    /// </summary>
    public Task<IReadOnlyList<VibeRecord>> QueryRecordsAsync(VibeAppDefinition app, VibeQuery query, CancellationToken ct = default, string? entityId = null) =>
        RunAsync<IReadOnlyList<VibeRecord>>(async c =>
        {
            var appTable = await AppTableAsync(c, app.Id, ct).ConfigureAwait(false);
            await using var cmd = Command(c, null, string.Empty);
            var sql = new VibeRecordSql(app, app.Entity(entityId), appTable, cmd);
            cmd.CommandText = sql.Select() + sql.Where(query) + sql.OrderBy(query);
            return await ReadAllAsync(cmd, sql, ct).ConfigureAwait(false);
        }, ct);

    public Task<int> CountRecordsAsync(VibeAppDefinition app, VibeQuery? query = null, CancellationToken ct = default, string? entityId = null) =>
        RunAsync(async c =>
        {
            var appTable = await AppTableAsync(c, app.Id, ct).ConfigureAwait(false);
            await using var cmd = Command(c, null, string.Empty);
            var sql = new VibeRecordSql(app, app.Entity(entityId), appTable, cmd);
            // Uses the same filter as QueryRecordsAsync, so the count matches the query's rows
            // before ordering.
            cmd.CommandText = $"SELECT COUNT(*) FROM {Q(sql.Table)} t" + sql.Where(query);
            // COUNT(*) comes back as a 64-bit integer and is narrowed to int.
            return System.Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        }, ct);

    public Task<IReadOnlyDictionary<string, string>> ResolveReferenceTitlesAsync(VibeAppDefinition app, VibeAppSchema targetEntity,
        IReadOnlyCollection<string> recordIds, CancellationToken ct = default) =>
        RunAsync(c => TitlesAsync(c, app, targetEntity, recordIds, ct), ct);

    /// <summary>
    /// Blank and duplicate ids are removed first. An empty list returns without a query. Ids with
    /// no matching record are absent from the result.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> TitlesAsync(SqliteConnection c, VibeAppDefinition app, VibeAppSchema target,
        IReadOnlyCollection<string> recordIds, CancellationToken ct)
    {
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        var ids = recordIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return titles;
        var appTable = await AppTableAsync(c, app.Id, ct).ConfigureAwait(false);
        // Ids go in chunks of 500 so each IN list binds a bounded number of parameters.
        foreach (var chunk in ids.Chunk(500))
        {
            await using var cmd = Command(c, null, string.Empty);
            var sql = new VibeRecordSql(app, target, appTable, cmd);
            var inList = string.Join(", ", chunk.Select(id => sql.Param(id)));
            // Each id is bound as its own parameter through sql.Param.
            cmd.CommandText = sql.Select() + sql.Where(null, $"t.{Q(IdColumn)} IN ({inList})");
            foreach (var record in await ReadAllAsync(cmd, sql, ct).ConfigureAwait(false))
            {
                titles[record.Id] = VibeRecordValidator.TitleOf(target, record);
            }
        }
        return titles;
    }

    /// <summary>
    /// Returns null when no row has the id.
    /// </summary>
    private async Task<VibeRecord?> ReadRecordAsync(SqliteConnection c, VibeAppDefinition app, VibeAppSchema entity, string recordId, CancellationToken ct)
    {
        var appTable = await AppTableAsync(c, app.Id, ct).ConfigureAwait(false);
        await using var cmd = Command(c, null, string.Empty);
        var sql = new VibeRecordSql(app, entity, appTable, cmd);
        cmd.CommandText = sql.Select() + sql.Where(null, $"t.{Q(IdColumn)} = {sql.Param(recordId)}");
        return (await ReadAllAsync(cmd, sql, ct).ConfigureAwait(false)).FirstOrDefault();
    }

    private static async Task<List<VibeRecord>> ReadAllAsync(SqliteCommand cmd, VibeRecordSql sql, CancellationToken ct)
    {
        var records = new List<VibeRecord>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) records.Add(sql.Read(r));
        return records;
    }

    /// <summary>The entity's next auto number for <paramref name="field"/>: its prefix plus one more than the highest number stored under that prefix.</summary>
    private static async Task<string> NextAutoNumberAsync(SqliteConnection c, SqliteTransaction tx, string table, VibeField field, CancellationToken ct)
    {
        // A null prefix means numbers without a prefix.
        var prefix = field.AutoNumberPrefix ?? string.Empty;
        var column = Q(field.Name);
        // SUBSTR is 1-based, so the number starts at the character after the prefix. For example,
        // with prefix "INV-" and stored "INV-0007" and "INV-0012", SUBSTR from 5 gives "0007" and
        // "0012", which cast to 7 and 12, so MAX is 12. Values under another prefix are filtered
        // out.
        await using var cmd = Command(c, tx,
            $"SELECT MAX(CAST(SUBSTR({column}, $start) AS INTEGER)) FROM {Q(table)} WHERE SUBSTR({column}, 1, $len) = $prefix",
            ("$start", prefix.Length + 1L), ("$len", (long)prefix.Length), ("$prefix", prefix));
        // MAX over no rows is NULL, not a long, so max becomes 0 and the first number is 1.
        var max = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is long n ? n : 0L;
        // For example, 13 with a padding of 4 becomes "INV-0013". PadLeft never cuts a longer
        // number short.
        return prefix + (max + 1).ToString(CultureInfo.InvariantCulture).PadLeft(VibeAutoNumber.NormalizePadding(field.AutoNumberPadding), '0');
    }

    // ── Reports ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Groups the entity's records (under the view's saved filters) by the view's <see cref="VibeView.GroupByField"/> (or
    /// its query's group) and aggregates per group. The aggregate comes from the view query's <c>Aggregate</c>: its first
    /// entry names it (sum/total, average, min, max, count) and the second the value field, e.g. <c>["sum", "amount"]</c>
    /// or <c>["sum(amount)"]</c>. Without one, or without a numeric value field, the report counts.
    /// </summary>
    public Task<VibeReportResult> ComputeReportAsync(VibeAppDefinition app, VibeAppSchema entity, VibeView view, CancellationToken ct = default) =>
        RunAsync(async c =>
        {
            var appTable = await AppTableAsync(c, app.Id, ct).ConfigureAwait(false);
            // A fresh query carries only the view's saved filters.
            var query = new VibeQuery();
            view.ApplyFilters(query);
            // GroupByField is tried first, then the query's group. A missing or unknown name
            // yields a null group, and all records form one "All" row.
            var group = entity.Field(view.GroupByField ?? view.Query?.Group ?? string.Empty);
            var (aggregate, value) = ReportAggregate(entity, view.Query?.Aggregate);

            var rows = new List<(object? Group, int Count, double? Value)>();
            await using (var cmd = Command(c, null, string.Empty))
            {
                var sql = new VibeRecordSql(app, entity, appTable, cmd);
                // A NULL group expression puts every row in a single group.
                var groupExpr = group is null ? "NULL" : sql.Expr(group);
                var valueExpr = value is null ? "NULL" : sql.Expr(value);
                // Count has no SQL aggregate. Its value is taken from COUNT(*) when the rows are
                // built.
                var aggregateSql = aggregate switch
                {
                    VibeAggregate.Average => $"AVG({valueExpr})",
                    VibeAggregate.Min => $"MIN({valueExpr})",
                    VibeAggregate.Max => $"MAX({valueExpr})",
                    VibeAggregate.Sum => $"SUM({valueExpr})",
                    _ => "NULL",
                };
                // Text groups ignore case, as select options do.
                var collate = group is { IsStored: true, SqlType: "TEXT" } ? " COLLATE NOCASE" : string.Empty;
                // GROUP BY and ORDER BY use the alias g. The collation makes "Open" and "open" one
                // group.
                cmd.CommandText = $"SELECT {groupExpr} AS g, COUNT(*), {aggregateSql} FROM {Q(sql.Table)} t" + sql.Where(query) + $" GROUP BY g{collate} ORDER BY g{collate}";
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    // A null aggregate stays null, as when every value in the group is NULL.
                    rows.Add((r.IsDBNull(0) ? null : r.GetValue(0), r.GetInt32(1), r.IsDBNull(2) ? null : r.GetDouble(2)));
                }
            }

            IReadOnlyDictionary<string, string> titles = new Dictionary<string, string>();
            // Only single-valued references to an entity of this app resolve to titles. Other
            // groups are labelled by GroupLabel's later steps.
            if (group is { Type: VibeFieldType.Reference, ReferenceMulti: false } && !group.IsExternalReference)
            {
                // Group keys are used as record ids in their text form.
                titles = await TitlesAsync(c, app, app.Entity(group.ReferenceEntityId),
                    rows.Where(x => x.Group is not null).Select(x => x.Group!.ToString()!).ToList(), ct).ConfigureAwait(false);
            }

            var result = new VibeReportResult
            {
                Aggregate = aggregate,
                GroupByLabel = group is null ? "All" : LabelOf(group),
                ValueLabel = value is null ? string.Empty : LabelOf(value),
                ValueIsCurrency = value?.Type == VibeFieldType.Currency,
            };
            foreach (var (g, count, total) in rows)
            {
                result.Rows.Add(new VibeReportRow
                {
                    GroupLabel = GroupLabel(group, g, titles),
                    Count = count,
                    AggregateValue = aggregate == VibeAggregate.Count ? count : total,
                });
            }
            // Select groups follow the field's option order. Labels outside the options sort last,
            // and because OrderBy is stable they keep their SQL order.
            if (group is { Type: VibeFieldType.Select, Options.Count: > 0 })
            {
                var order = group.Options;
                result.Rows = result.Rows
                    .OrderBy(row => order.FindIndex(o => string.Equals(o, row.GroupLabel, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 ? i : int.MaxValue)
                    .ToList();
            }
            return result;
        }, ct);

    /// <summary>
    /// Resolves the aggregate and value field. ["sum", "amount"] does not match the regex, so
    /// spec[1] supplies the field. ["avg(price)"] is split by the regex. Unknown names fall to
    /// Count. A missing or non-aggregatable field also falls to Count with no value field.
    /// </summary>
    private static (VibeAggregate Aggregate, VibeField? Value) ReportAggregate(VibeAppSchema entity, IReadOnlyList<string>? spec)
    {
        if (spec is null || spec.Count == 0 || string.IsNullOrWhiteSpace(spec[0])) return (VibeAggregate.Count, null);
        string name = spec[0], field = spec.Count > 1 ? spec[1] : string.Empty;
        if (AggregateText.Match(spec[0]) is { Success: true } m)
        {
            name = m.Groups["agg"].Value;
            field = m.Groups["field"].Value;
        }
        var aggregate = name.Trim().ToLowerInvariant() switch
        {
            "sum" or "total" => VibeAggregate.Sum,
            "avg" or "average" or "mean" => VibeAggregate.Average,
            "min" or "lowest" => VibeAggregate.Min,
            "max" or "highest" => VibeAggregate.Max,
            _ => VibeAggregate.Count,
        };
        var value = entity.Field(field);
        var numeric = value is not null && VibeReportRules.CanAggregateValue(value);
        return aggregate == VibeAggregate.Count || !numeric ? (VibeAggregate.Count, null) : (aggregate, value);
    }

    private static string GroupLabel(VibeField? group, object? raw, IReadOnlyDictionary<string, string> titles)
    {
        // With no group field, the single row is "All".
        if (group is null) return "All";
        // NULL, an empty string and "[]" (an empty stored list) all count as no value.
        if (raw is null || (raw is string s && (s.Length == 0 || s == "[]"))) return "(none)";
        if (titles.TryGetValue(raw.ToString()!, out var title)) return title;
        // A matching select option supplies the option's own casing.
        if (group.Type == VibeFieldType.Select && group.Options.FirstOrDefault(o => string.Equals(o, raw.ToString(), StringComparison.OrdinalIgnoreCase)) is { } option)
        {
            return option;
        }
        try
        {
            // Computed values are used as they come. Stored values are first turned back from
            // storage form before display.
            var display = VibeValueCoercion.ToDisplay(group, group.IsComputed ? raw : VibeValueCoercion.FromStorage(group, raw));
            return string.IsNullOrWhiteSpace(display) ? "(none)" : display;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // If conversion fails, the raw stored text is shown.
            return raw.ToString()!;
        }
    }
}
