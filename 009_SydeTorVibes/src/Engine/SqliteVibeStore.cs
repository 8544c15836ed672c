/*
 * Runs every store call on one lazily opened SQLite connection, one call at a time through a
 * semaphore, and creates the shared tables on first use. Saving an app goes through WriteAppAsync.
 * In one transaction it checks the optional expected version, migrates the record tables with
 * MigrateAsync and upserts the definition JSON. Migration matches fields by id, and it backs up a
 * table before dropping or retyping any of its columns. A cache maps app ids to record-table
 * names; it is filled on save or first lookup and cleared on delete. The plumbing at the end
 * builds parameterised commands, quotes identifiers and formats timestamps for every partial part
 * of the class.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

/// <summary>
/// <see cref="IVibeStore"/> over one SQLite file. App definitions are JSON documents in <c>vibe_apps</c>; each app entity
/// has its own record table (<c>vr_{app}</c> for the primary entity, <c>vr_{app}_{entity}</c> for the others) with one
/// column per stored field, named after <see cref="VibeField.Name"/>; history, notifications and claimed automation fires
/// live in shared tables keyed by app. All access goes through one connection, one call at a time.
/// </summary>
public sealed partial class SqliteVibeStore : IVibeStore, IDisposable
{
    /// <summary>
    /// Every record table has these three underscore-prefixed columns ahead of its field columns.
    /// </summary>
    internal const string IdColumn = "_id";
    internal const string CreatedColumn = "_created";
    internal const string UpdatedColumn = "_updated";
    /// <summary>
    /// A temporary column that lives only inside RetypeColumnAsync and is renamed away before it
    /// returns.
    /// </summary>
    private const string RetypeColumn = "_retype";

    private readonly string _connectionString;
    /// <summary>
    /// A count of one lets only one call use the connection at a time. InitializeAsync takes it
    /// too.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps app id to record-table name. WriteAppAsync and AppTableAsync fill it, and
    /// DeleteAppAsync removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _tables = new(StringComparer.Ordinal);
    /// <summary>
    /// Opened by ConnAsync on demand and replaced whenever it is not open.
    /// </summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// Set only after the schema script succeeds. RunAsync reads it without the gate as a fast
    /// path, and InitializeAsync checks it again under the gate.
    /// </summary>
    private bool _init;

    public SqliteVibeStore(VibesEngineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A relative path resolves against the current directory. The parent directory is created
        // so SQLite can create the file.
        var full = Path.GetFullPath(options.DatabasePath);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // With pooling off, disposing the connection closes the database file.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = full, Pooling = false }.ToString();
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A caller that waited on the gate while another ran the script returns here.
            if (_init) return;
            var c = await ConnAsync(ct).ConfigureAwait(false);
            // Every statement is IF NOT EXISTS, so running this against an existing file changes
            // nothing but the journal mode. The seq AUTOINCREMENT column gives the insertion order
            // that history trimming relies on, and slugs are unique regardless of case.
            await ExecAsync(c, null, @"
                PRAGMA journal_mode=WAL;
                CREATE TABLE IF NOT EXISTS vibe_apps (
                    id TEXT PRIMARY KEY, slug TEXT NOT NULL UNIQUE COLLATE NOCASE, name TEXT NOT NULL,
                    table_name TEXT NOT NULL UNIQUE, pinned INTEGER NOT NULL DEFAULT 0,
                    created_utc TEXT NOT NULL, updated_utc TEXT NOT NULL, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS vibe_history (
                    seq INTEGER PRIMARY KEY AUTOINCREMENT, app_id TEXT NOT NULL, entity_id TEXT NOT NULL,
                    record_id TEXT NOT NULL, kind INTEGER NOT NULL, utc TEXT NOT NULL, actor TEXT NOT NULL,
                    field_name TEXT, field_label TEXT, old_display TEXT, new_display TEXT);
                CREATE INDEX IF NOT EXISTS ix_vibe_history_record ON vibe_history (app_id, entity_id, record_id, seq);
                CREATE TABLE IF NOT EXISTS vibe_notifications (
                    id TEXT PRIMARY KEY, app_id TEXT NOT NULL, automation_id TEXT, agent_id TEXT, record_id TEXT,
                    severity TEXT NOT NULL, title TEXT, body TEXT, created_utc TEXT NOT NULL, read_utc TEXT);
                CREATE INDEX IF NOT EXISTS ix_vibe_notifications_app ON vibe_notifications (app_id, created_utc);
                CREATE TABLE IF NOT EXISTS vibe_automation_fires (
                    app_id TEXT NOT NULL, fire_key TEXT NOT NULL, claimed_utc TEXT NOT NULL,
                    PRIMARY KEY (app_id, fire_key));", ct).ConfigureAwait(false);
            _init = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ── Apps ─────────────────────────────────────────────────────────────────

    public Task SaveAppAsync(VibeAppDefinition app, CancellationToken ct = default) =>
        RunAsync(c => WriteAppAsync(c, app, null, ct), ct);

    /// <summary>
    /// Writes without a version check, like SaveAppAsync, but returns the migration report.
    /// </summary>
    public Task<VibeMigrationReport> UpdateAppAsync(VibeAppDefinition app, CancellationToken ct = default) =>
        RunAsync(c => WriteAppAsync(c, app, null, ct), ct);

    /// <summary>
    /// Throws when the stored updated_utc no longer matches the version the caller loaded.
    /// </summary>
    public Task<VibeMigrationReport> UpdateAppAsync(VibeAppDefinition app, DateTime expectedUpdatedUtc, CancellationToken ct = default) =>
        RunAsync(c => WriteAppAsync(c, app, expectedUpdatedUtc, ct), ct);

    /// <summary>
    /// Yields null when no app has that id.
    /// </summary>
    public Task<VibeAppDefinition> GetAppAsync(string id, CancellationToken ct = default) =>
        RunAsync(c => ReadAppAsync(c, "id", id, ct), ct)!;

    public Task<VibeAppDefinition> GetAppBySlugAsync(string slug, CancellationToken ct = default) =>
        RunAsync(c => ReadAppAsync(c, "slug", slug, ct), ct)!;

    public Task<IReadOnlyList<VibeAppDefinition>> ListAppsAsync(CancellationToken ct = default) =>
        RunAsync<IReadOnlyList<VibeAppDefinition>>(async c =>
        {
            var apps = new List<VibeAppDefinition>();
            // Pinned apps come first, then apps by name ignoring case, then by creation time.
            await using var cmd = Command(c, null, "SELECT json FROM vibe_apps ORDER BY pinned DESC, name COLLATE NOCASE, created_utc");
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                apps.Add(Deserialize(r.GetString(0)));
            }
            return apps;
        }, ct);

    public Task DeleteAppAsync(string id, CancellationToken ct = default) =>
        RunAsync(async c =>
        {
            // All drops and deletes share one transaction, so the app is removed completely or not
            // at all.
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            string? json = null, table = null;
            await using (var cmd = Command(c, tx, "SELECT json, table_name FROM vibe_apps WHERE id = $id", ("$id", id)))
            await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                if (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    json = r.GetString(0);
                    table = r.GetString(1);
                }
            }
            // An unknown id returns without error. The transaction is disposed uncommitted.
            if (json is null || table is null) return;

            var app = Deserialize(json);
            var existing = await TableNamesAsync(c, tx, ct).ConfigureAwait(false);
            // Collects the table of each entity of the stored definition plus every backup table
            // the backup naming ties to the app's table. Only names present in sqlite_master are
            // dropped, and each is dropped once.
            var drop = app.Entities.Select(e => EntityTable(app, e, table)).Concat(VibeBackupTables.OfApp(existing, table));
            foreach (var name in drop.Where(existing.Contains).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                await ExecAsync(c, tx, "DROP TABLE " + Q(name), ct).ConfigureAwait(false);
            }
            foreach (var sql in new[]
            {
                "DELETE FROM vibe_history WHERE app_id = $id",
                "DELETE FROM vibe_notifications WHERE app_id = $id",
                "DELETE FROM vibe_automation_fires WHERE app_id = $id",
                "DELETE FROM vibe_apps WHERE id = $id",
            })
            {
                await ExecAsync(c, tx, sql, ct, ("$id", id)).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The cache entry is removed only after the commit succeeds.
            _tables.TryRemove(id, out _);
        }, ct);

    public Task<bool> SlugExistsAsync(string slug, CancellationToken ct = default) =>
        RunAsync(async c =>
        {
            await using var cmd = Command(c, null, "SELECT 1 FROM vibe_apps WHERE slug = $slug", ("$slug", slug));
            // The slug column is COLLATE NOCASE, so the lookup ignores case.
            return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
        }, ct);

    private static async Task<VibeAppDefinition?> ReadAppAsync(SqliteConnection c, string column, string key, CancellationToken ct)
    {
        // column is only ever "id" or "slug".
        await using var cmd = Command(c, null, $"SELECT json FROM vibe_apps WHERE {column} = $key", ("$key", key ?? string.Empty));
        // Returns null when no row matches.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is string json ? Deserialize(json) : null;
    }

    /// <summary>
    /// Inserts or replaces the definition and brings its record tables in line with it, in one transaction. With
    /// <paramref name="expected"/> the write first checks that the stored version is still that one. The app is stamped with
    /// its new <see cref="VibeAppDefinition.UpdatedUtc"/>.
    /// </summary>
    private async Task<VibeMigrationReport> WriteAppAsync(SqliteConnection c, VibeAppDefinition app, DateTime? expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(app);
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
        string? storedJson = null, storedUpdated = null, table = null;
        // The stored version is read inside the write transaction, so the check and the write see
        // the same row.
        await using (var cmd = Command(c, tx, "SELECT json, updated_utc, table_name FROM vibe_apps WHERE id = $id", ("$id", app.Id)))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            if (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                storedJson = r.GetString(0);
                storedUpdated = r.GetString(1);
                table = r.GetString(2);
            }
        }

        // With an expected version, an app that is not stored also fails the check.
        if (expected is { } version && (storedJson is null || !VibeRecordVersions.Matches(storedUpdated, version)))
        {
            throw new InvalidOperationException("The app was changed elsewhere after it was loaded.");
        }

        // A null previous means a new app. It gets a fresh table name, and its migration only
        // creates tables.
        var previous = storedJson is null ? null : Deserialize(storedJson);
        table ??= await NewTableNameAsync(c, tx, app.Id, ct).ConfigureAwait(false);
        // Migration runs before the upsert. If it throws, the transaction rolls back and the
        // stored definition stays as it was.
        var report = await MigrateAsync(c, tx, table, previous, app, ct).ConfigureAwait(false);

        // Keeps the caller's version so it can be restored if the write fails.
        var loaded = app.UpdatedUtc;
        // An existing app's new version comes from the stored version, not the caller's. A new app
        // keeps the UpdatedUtc it came with.
        app.UpdatedUtc = previous is null ? app.UpdatedUtc : VibeRecordVersions.Next(previous.UpdatedUtc);
        try
        {
            // The conflict update leaves table_name and created_utc alone, so the first saved
            // values persist.
            await ExecAsync(c, tx, @"
                INSERT INTO vibe_apps (id, slug, name, table_name, pinned, created_utc, updated_utc, json)
                VALUES ($id, $slug, $name, $table, $pinned, $created, $updated, $json)
                ON CONFLICT(id) DO UPDATE SET slug = excluded.slug, name = excluded.name, pinned = excluded.pinned,
                    updated_utc = excluded.updated_utc, json = excluded.json", ct,
                ("$id", app.Id), ("$slug", app.Slug), ("$name", app.Name), ("$table", table), ("$pinned", app.Pinned ? 1L : 0L),
                ("$created", Stamp(app.CreatedUtc)), ("$updated", Stamp(app.UpdatedUtc)), ("$json", Serialize(app))).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Nothing was stored, so the caller's copy keeps the version it was loaded with.
            app.UpdatedUtc = loaded;
            throw;
        }
        // The cache is set only after the commit succeeds.
        _tables[app.Id] = table;
        return report;
    }

    /// <summary>
    /// For example, id "My-App" gives "vr_my_app", and if that name is taken, "vr_my_app_2", then
    /// "vr_my_app_3". Only the names recorded in vibe_apps are checked.
    /// </summary>
    private static async Task<string> NewTableNameAsync(SqliteConnection c, SqliteTransaction tx, string appId, CancellationToken ct)
    {
        var stem = "vr_" + Sanitize(appId, "app");
        var name = stem;
        for (var n = 2; ; n++)
        {
            await using var cmd = Command(c, tx, "SELECT 1 FROM vibe_apps WHERE table_name = $t", ("$t", name));
            if (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is null) return name;
            name = stem + "_" + n.ToString(CultureInfo.InvariantCulture);
        }
    }

    // ── Migrations ───────────────────────────────────────────────────────────

    /// <summary>
    /// Creates, alters and drops the record tables so they match <paramref name="app"/>. Stored fields are matched to the
    /// previous definition by <see cref="VibeField.Id"/>: a new name renames the column, a new type converts its values, a
    /// missing field drops the column and a new one adds it. Before anything is dropped or converted, the table is copied
    /// to a backup table (<see cref="VibeBackupTables"/>). Every step is reported; a brand-new app reports nothing.
    /// </summary>
    private static async Task<VibeMigrationReport> MigrateAsync(SqliteConnection c, SqliteTransaction tx, string table,
        VibeAppDefinition? previous, VibeAppDefinition app, CancellationToken ct)
    {
        var report = new VibeMigrationReport();
        var existing = await TableNamesAsync(c, tx, ct).ConfigureAwait(false);
        // One stamp per save means each table is backed up at most once per migration, since
        // BackupAsync skips a name that already exists.
        var stamp = VibeBackupTables.NewStamp();
        // Names of the current entities' tables. A gone entity whose table name is still in use is
        // not dropped.
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entity in app.Entities)
        {
            var name = EntityTable(app, entity, table);
            kept.Add(name);
            var old = previous is null ? null : MatchingEntity(previous, app, entity);
            // A missing table is created with every stored column, and no column steps run for it.
            if (!existing.Contains(name))
            {
                // Stored field names are deduplicated case-insensitively. Each column's type comes
                // from entity.Field for that name.
                var columns = entity.Fields.Where(f => f.IsStored)
                    .Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => Q(n) + " " + entity.Field(n)!.SqlType);
                await ExecAsync(c, tx, $"CREATE TABLE {Q(name)} ({Q(IdColumn)} TEXT PRIMARY KEY, {Q(CreatedColumn)} TEXT NOT NULL, {Q(UpdatedColumn)} TEXT NOT NULL"
                    + string.Concat(columns.Select(col => ", " + col)) + ")", ct).ConfigureAwait(false);
                existing.Add(name);
                // Adds are reported only when the app existed before, so a brand-new app reports
                // nothing.
                if (previous is not null)
                {
                    report.Ops.AddRange(entity.Fields.Where(f => f.IsStored).Select(f => new VibeMigrationOp(VibeMigrationOpKind.AddField, LabelOf(f))));
                }
                continue;
            }
            await MigrateEntityAsync(c, tx, name, old, entity, existing, stamp, report, ct).ConfigureAwait(false);
        }

        // Entities that are gone: keep a backup, then drop their table.
        foreach (var gone in previous?.Entities.Where(e => MatchingEntity(app, previous, e) is null) ?? [])
        {
            var name = EntityTable(previous!, gone, table);
            // Skips a table still used by a current entity, or one that no longer exists.
            if (kept.Contains(name) || !existing.Contains(name)) continue;
            await BackupAsync(c, tx, name, stamp, existing, ct).ConfigureAwait(false);
            await ExecAsync(c, tx, "DROP TABLE " + Q(name), ct).ConfigureAwait(false);
            report.Ops.AddRange(gone.Fields.Where(f => f.IsStored).Select(f => new VibeMigrationOp(VibeMigrationOpKind.DropField, LabelOf(f))));
        }
        return report;
    }

    /// <summary>
    /// Steps run in this order. Renames come first so a renamed column is neither dropped nor added
    /// again empty. Drops and adds follow, and retypes come last so they act on the final column
    /// names.
    /// </summary>
    private static async Task MigrateEntityAsync(SqliteConnection c, SqliteTransaction tx, string name, VibeAppSchema? old,
        VibeAppSchema entity, HashSet<string> existing, string stamp, VibeMigrationReport report, CancellationToken ct)
    {
        var columns = await ColumnNamesAsync(c, tx, name, ct).ConfigureAwait(false);
        var stored = entity.Fields.Where(f => f.IsStored).ToList();
        var oldStored = old?.Fields.Where(f => f.IsStored).ToList() ?? [];
        // Old stored fields keyed by id, case-insensitively. For duplicate ids the first field
        // wins.
        var oldById = oldStored.GroupBy(f => f.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var backedUp = false;

        // At most one backup per table per migration, taken only before the first drop or retype.
        // Renames and adds take none.
        async Task BackupOnceAsync()
        {
            if (backedUp) return;
            await BackupAsync(c, tx, name, stamp, existing, ct).ConfigureAwait(false);
            backedUp = true;
        }

        // 1. Renames: same field id, another name.
        foreach (var field in stored)
        {
            // Renames only when the old column exists and the new name is free. A change of case
            // alone does not rename, since names are compared ignoring case.
            if (oldById.TryGetValue(field.Id, out var was)
                && !string.Equals(was.Name, field.Name, StringComparison.OrdinalIgnoreCase)
                && columns.Contains(was.Name) && !columns.Contains(field.Name))
            {
                await ExecAsync(c, tx, $"ALTER TABLE {Q(name)} RENAME COLUMN {Q(was.Name)} TO {Q(field.Name)}", ct).ConfigureAwait(false);
                columns.Remove(was.Name);
                columns.Add(field.Name);
                // The report shows labels when the label changed and names otherwise.
                var renamedLabel = !string.Equals(LabelOf(was), LabelOf(field), StringComparison.Ordinal);
                report.Ops.Add(new VibeMigrationOp(VibeMigrationOpKind.RenameField,
                    renamedLabel ? LabelOf(was) : was.Name, renamedLabel ? LabelOf(field) : field.Name));
            }
        }

        // 2. Drops: stored fields that no longer exist (or are no longer stored).
        var storedIds = stored.Select(f => f.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var storedNames = stored.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A column is dropped only when neither its field id nor its name is still stored. A field
        // re-created under a new id but the same name keeps its column and data.
        foreach (var was in oldStored.Where(f => !storedIds.Contains(f.Id) && !storedNames.Contains(f.Name)))
        {
            if (!columns.Contains(was.Name)) continue;
            await BackupOnceAsync().ConfigureAwait(false);
            await ExecAsync(c, tx, $"ALTER TABLE {Q(name)} DROP COLUMN {Q(was.Name)}", ct).ConfigureAwait(false);
            columns.Remove(was.Name);
            report.Ops.Add(new VibeMigrationOp(VibeMigrationOpKind.DropField, LabelOf(was)));
        }

        // 3. Adds: stored fields without a column.
        foreach (var field in stored)
        {
            if (columns.Contains(field.Name)) continue;
            await ExecAsync(c, tx, $"ALTER TABLE {Q(name)} ADD COLUMN {Q(field.Name)} {field.SqlType}", ct).ConfigureAwait(false);
            columns.Add(field.Name);
            // Adds are reported only when a previous entity matched this one.
            if (old is not null) report.Ops.Add(new VibeMigrationOp(VibeMigrationOpKind.AddField, LabelOf(field)));
        }

        // 4. Retypes: same field, another type (or a reference that switched between one and many targets).
        foreach (var field in stored)
        {
            // Retypes when the type changed or a reference switched between one and many targets.
            // Otherwise the column is left alone.
            if (!oldById.TryGetValue(field.Id, out var was)
                || (was.Type == field.Type && was.ReferenceMulti == field.ReferenceMulti)
                || !columns.Contains(field.Name))
            {
                continue;
            }
            await BackupOnceAsync().ConfigureAwait(false);
            await RetypeColumnAsync(c, tx, name, was, field, ct).ConfigureAwait(false);
            report.Ops.Add(new VibeMigrationOp(VibeMigrationOpKind.RetypeField, LabelOf(field)));
        }
    }

    /// <summary>Rebuilds one column with the new type's affinity, converting every value through its input text; a value the new type can't hold is cleared.</summary>
    private static async Task RetypeColumnAsync(SqliteConnection c, SqliteTransaction tx, string table, VibeField was, VibeField now, CancellationToken ct)
    {
        // Steps: add the temporary column, write each converted value, drop the old column, then
        // rename the temporary one into its place.
        await ExecAsync(c, tx, $"ALTER TABLE {Q(table)} ADD COLUMN {Q(RetypeColumn)} {now.SqlType}", ct).ConfigureAwait(false);
        // All rows are read into memory first, so the reader is closed before the updates run.
        var rows = new List<(string Id, object? Value)>();
        await using (var cmd = Command(c, tx, $"SELECT {Q(IdColumn)}, {Q(now.Name)} FROM {Q(table)}"))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                rows.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetValue(1)));
            }
        }
        foreach (var (id, value) in rows)
        {
            await ExecAsync(c, tx, $"UPDATE {Q(table)} SET {Q(RetypeColumn)} = $v WHERE {Q(IdColumn)} = $id", ct,
                ("$v", Convert(was, now, value)), ("$id", id)).ConfigureAwait(false);
        }
        await ExecAsync(c, tx, $"ALTER TABLE {Q(table)} DROP COLUMN {Q(now.Name)}", ct).ConfigureAwait(false);
        await ExecAsync(c, tx, $"ALTER TABLE {Q(table)} RENAME COLUMN {Q(RetypeColumn)} TO {Q(now.Name)}", ct).ConfigureAwait(false);

        static object? Convert(VibeField was, VibeField now, object? stored)
        {
            try
            {
                // Each value goes from old storage form to the old value, then to input text, then
                // through the new type's parser to new storage form.
                var text = VibeValueCoercion.ToInputString(was, VibeValueCoercion.FromStorage(was, stored));
                return VibeValueCoercion.ToStorage(now, VibeValueCoercion.FromInput(now, text));
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                // A value that cannot be parsed is cleared instead of failing the migration.
                return null;
            }
        }
    }

    /// <summary>Copies <paramref name="table"/> to a new backup table and drops the backups of it that are past keeping.</summary>
    private static async Task BackupAsync(SqliteConnection c, SqliteTransaction tx, string table, string stamp, HashSet<string> existing, CancellationToken ct)
    {
        var backup = VibeBackupTables.NameFor(table, stamp);
        // A backup with this name already exists for this stamp, so the table is not copied twice.
        if (existing.Contains(backup)) return;
        await ExecAsync(c, tx, $"CREATE TABLE {Q(backup)} AS SELECT * FROM {Q(table)}", ct).ConfigureAwait(false);
        existing.Add(backup);
        // VibeBackupTables.ExpiredFor chooses which older backups to drop. Each dropped name is
        // also removed from existing.
        foreach (var expired in VibeBackupTables.ExpiredFor(existing, table, backup))
        {
            await ExecAsync(c, tx, "DROP TABLE " + Q(expired), ct).ConfigureAwait(false);
            existing.Remove(expired);
        }
    }

    /// <summary>The entity of <paramref name="other"/> that stands for <paramref name="entity"/> of <paramref name="app"/>: primary for primary, else the same entity id.</summary>
    private static VibeAppSchema? MatchingEntity(VibeAppDefinition other, VibeAppDefinition app, VibeAppSchema entity) =>
        ReferenceEquals(entity, app.Schema)
            ? other.Schema
            : other.SecondaryEntities.FirstOrDefault(e => string.Equals(e.EntityId, entity.EntityId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The record table of <paramref name="entity"/>: the app's table for the primary entity, else that name plus the entity id.</summary>
    internal static string EntityTable(VibeAppDefinition app, VibeAppSchema entity, string table)
    {
        // The primary entity is found by reference identity with app.Schema, not by id.
        if (ReferenceEquals(entity, app.Schema)) return table;
        var index = app.SecondaryEntities.IndexOf(entity);
        // For example, table "vr_app" and entity id "Tasks" give "vr_app_tasks". A null or empty
        // id falls back to "entity" plus the entity's list position plus two, so the first
        // secondary entity gets "entity2".
        return table + "_" + Sanitize(entity.EntityId, "entity" + (index + 2).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Falls back to the field name when the label is blank.
    /// </summary>
    private static string LabelOf(VibeField f) => string.IsNullOrWhiteSpace(f.Label) ? f.Name : f.Label;

    // ── Plumbing ─────────────────────────────────────────────────────────────

    private async Task<T> RunAsync<T>(Func<SqliteConnection, Task<T>> work, CancellationToken ct)
    {
        // Initialisation runs before this method takes the gate, because InitializeAsync takes the
        // gate itself and SemaphoreSlim cannot be re-entered.
        if (!_init) await InitializeAsync(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The gate is held for the whole piece of work, transactions included, so no two
            // transactions overlap on the one connection.
            return await work(await ConnAsync(ct).ConfigureAwait(false)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Wraps work that returns nothing so it can share the generic path.
    /// </summary>
    private Task RunAsync(Func<SqliteConnection, Task> work, CancellationToken ct) =>
        RunAsync(async c => { await work(c).ConfigureAwait(false); return true; }, ct);

    private async Task<SqliteConnection> ConnAsync(CancellationToken ct)
    {
        // An open connection is reused. Any other one is disposed and replaced with a newly opened
        // one.
        if (_conn is { State: System.Data.ConnectionState.Open }) return _conn;
        _conn?.Dispose();
        _conn = new SqliteConnection(_connectionString);
        await _conn.OpenAsync(ct).ConfigureAwait(false);
        return _conn;
    }

    /// <summary>The record table name of a stored app; throws when the app was never saved.</summary>
    private async Task<string> AppTableAsync(SqliteConnection c, string appId, CancellationToken ct)
    {
        // A cached name needs no query. On a miss, vibe_apps is read, a missing row throws, and a
        // found name is cached.
        if (_tables.TryGetValue(appId, out var known)) return known;
        await using var cmd = Command(c, null, "SELECT table_name FROM vibe_apps WHERE id = $id", ("$id", appId));
        var table = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string
            ?? throw new InvalidOperationException("The Vibe app was deleted or no longer exists.");
        _tables[appId] = table;
        return table;
    }

    private static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (n, v) in args)
        {
            // A null value is bound as DBNull so SQLite receives NULL.
            cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        }
        return cmd;
    }

    private static async Task<int> ExecAsync(SqliteConnection c, SqliteTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        await using var cmd = Command(c, tx, sql, args);
        // Returns the affected-row count, which TryClaimAutomationFireAsync and UpdateRecordAsync
        // both check.
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private static async Task<HashSet<string>> TableNamesAsync(SqliteConnection c, SqliteTransaction? tx, CancellationToken ct)
    {
        // The set ignores case because SQLite table names do.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = Command(c, tx, "SELECT name FROM sqlite_master WHERE type = 'table'");
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) names.Add(r.GetString(0));
        return names;
    }

    private static async Task<HashSet<string>> ColumnNamesAsync(SqliteConnection c, SqliteTransaction? tx, string table, CancellationToken ct)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = Command(c, tx, "SELECT name FROM pragma_table_info($t)", ("$t", table));
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false)) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>SQLite binds no identifiers, so table and column names go into the SQL as double-quoted identifiers.</summary>
    internal static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// For example, "Order Lines" becomes "order_lines". Only a null or empty text yields the
    /// fallback.
    /// </summary>
    private static string Sanitize(string? text, string fallback)
    {
        var sb = new StringBuilder();
        foreach (var ch in text ?? string.Empty)
        {
            sb.Append(char.IsAsciiLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_');
        }
        return sb.Length == 0 ? fallback : sb.ToString();
    }

    /// <summary>
    /// Local times are converted to UTC, and Unspecified times are taken as UTC without shifting.
    /// The "o" format always writes seven fraction digits and a Z, so text order matches time order
    /// in ORDER BY.
    /// </summary>
    internal static string Stamp(DateTime utc) =>
        (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture);

    internal static string Serialize(VibeAppDefinition app) => JsonSerializer.Serialize(app, VibeDefinitionJsonContext.Default.VibeAppDefinition);

    /// <summary>
    /// JSON that deserialises to null, such as "null", throws instead of returning null.
    /// </summary>
    internal static VibeAppDefinition Deserialize(string json) =>
        JsonSerializer.Deserialize(json, VibeDefinitionJsonContext.Default.VibeAppDefinition)
            ?? throw new InvalidOperationException("A stored Vibe app definition is empty.");

    /// <summary>
    /// Disposes the connection and the gate, so the store cannot be used afterwards.
    /// </summary>
    public void Dispose()
    {
        _conn?.Dispose();
        _conn = null;
        _gate.Dispose();
    }
}
