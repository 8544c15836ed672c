/*
 * Stores and reads an app's notifications, its claimed automation fires and the change history of
 * its records, all in shared tables keyed by app id. Every public method hands its work to
 * RunAsync, so it runs on the single connection one call at a time. Writes of several rows share
 * one transaction, so a batch is stored whole or not at all. Times go in as Stamp's round-trip
 * text and come back through ParseUtc. Each history append also trims that record's history in the
 * same transaction.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

public sealed partial class SqliteVibeStore
{
    // ── Notifications ────────────────────────────────────────────────────────

    public Task InsertNotificationsAsync(VibeAppDefinition app, IReadOnlyList<VibeNotification> notifications, CancellationToken ct = default) =>
        RunAsync(async c =>
        {
            // An empty batch returns before a transaction is opened, so nothing is written.
            if (notifications.Count == 0) return;
            // If any row fails, the transaction is disposed without a commit, which rolls back
            // every row of this call.
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var n in notifications)
            {
                // INSERT OR REPLACE is keyed on id, so saving an id that already exists overwrites
                // the whole row, read_utc included. Severity falls back to "info" because the
                // column is NOT NULL.
                await ExecAsync(c, tx, @"
                    INSERT OR REPLACE INTO vibe_notifications (id, app_id, automation_id, agent_id, record_id, severity, title, body, created_utc, read_utc)
                    VALUES ($id, $app, $automation, $agent, $record, $severity, $title, $body, $created, $read)", ct,
                    ("$id", n.Id), ("$app", app.Id), ("$automation", n.AutomationId), ("$agent", n.AgentId), ("$record", n.RecordId),
                    ("$severity", n.Severity ?? "info"), ("$title", n.Title), ("$body", n.Body), ("$created", Stamp(n.CreatedUtc)),
                    ("$read", n.ReadUtc is { } read ? Stamp(read) : null)).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Rows come newest first, and rowid breaks ties between equal created_utc strings. A negative
    /// limit is clamped to 0 because a negative LIMIT in SQLite means no limit at all.
    /// </summary>
    public Task<IReadOnlyList<VibeNotification>> ListNotificationsAsync(VibeAppDefinition app, bool unreadOnly = false, int limit = 100, CancellationToken ct = default) =>
        RunAsync<IReadOnlyList<VibeNotification>>(async c =>
        {
            var list = new List<VibeNotification>();
            await using var cmd = Command(c, null,
                "SELECT id, automation_id, agent_id, record_id, severity, title, body, created_utc, read_utc FROM vibe_notifications "
                + "WHERE app_id = $app" + (unreadOnly ? " AND read_utc IS NULL" : string.Empty)
                + " ORDER BY created_utc DESC, rowid DESC LIMIT $limit",
                ("$app", app.Id), ("$limit", (long)Math.Max(0, limit)));
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Severity is read without a null check because the column is NOT NULL. The
                // nullable columns go through Text.
                list.Add(new VibeNotification
                {
                    Id = r.GetString(0),
                    AutomationId = Text(r, 1),
                    AgentId = Text(r, 2),
                    RecordId = Text(r, 3),
                    Severity = r.GetString(4),
                    Title = Text(r, 5),
                    Body = Text(r, 6),
                    CreatedUtc = ParseUtc(r.GetString(7)),
                    ReadUtc = r.IsDBNull(8) ? null : ParseUtc(r.GetString(8)),
                });
            }
            return list;
        }, ct);

    /// <summary>Marks the given notifications read, or every unread one of the app when <paramref name="ids"/> is null.</summary>
    public Task MarkNotificationsReadAsync(VibeAppDefinition app, IReadOnlyCollection<string>? ids = null, CancellationToken ct = default) =>
        RunAsync(async c =>
        {
            // Every row marked in this call gets the same timestamp.
            var now = Stamp(DateTime.UtcNow);
            // With no ids, one UPDATE marks all the app's unread rows, so no explicit transaction
            // is needed.
            if (ids is null)
            {
                await ExecAsync(c, null, "UPDATE vibe_notifications SET read_utc = $now WHERE app_id = $app AND read_utc IS NULL", ct,
                    ("$now", now), ("$app", app.Id)).ConfigureAwait(false);
                return;
            }
            // An empty ids collection commits an empty transaction and changes nothing.
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var id in ids)
            {
                // The read_utc IS NULL condition keeps the first read time. An id that is unknown,
                // or that belongs to another app, matches no row and is passed over without error.
                await ExecAsync(c, tx, "UPDATE vibe_notifications SET read_utc = $now WHERE app_id = $app AND id = $id AND read_utc IS NULL", ct,
                    ("$now", now), ("$app", app.Id), ("$id", id)).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Returns true only for the first claim of a key within an app. A repeat hits the (app_id,
    /// fire_key) primary key, OR IGNORE inserts nothing, and the affected-row count is 0.
    /// </summary>
    public Task<bool> TryClaimAutomationFireAsync(VibeAppDefinition app, string fireKey, CancellationToken ct = default) =>
        RunAsync(async c => await ExecAsync(c, null,
            "INSERT OR IGNORE INTO vibe_automation_fires (app_id, fire_key, claimed_utc) VALUES ($app, $key, $now)", ct,
            ("$app", app.Id), ("$key", fireKey), ("$now", Stamp(DateTime.UtcNow))).ConfigureAwait(false) == 1, ct);

    // ── Record history ───────────────────────────────────────────────────────

    /// <summary>Appends the entries and keeps at most <see cref="VibeHistoryRetention.MaxEntriesPerRecord"/> (the newest) per record.</summary>
    public Task AppendHistoryAsync(VibeAppDefinition app, string recordId, IReadOnlyList<VibeRecordHistoryEntry> entries,
        CancellationToken ct = default, string? entityId = null) =>
        RunAsync(async c =>
        {
            // No entries means no insert and no trimming.
            if (entries.Count == 0) return;
            // A null entity id is stored as an empty string because the column is NOT NULL.
            // GetHistoryAsync and DeleteRecordAsync map it the same way, so the keys match.
            var entity = app.Entity(entityId).EntityId ?? string.Empty;
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var e in entries)
            {
                // Kind is stored as its integer value. A null Actor becomes VibeHistoryActors.User
                // because the column is NOT NULL.
                await ExecAsync(c, tx, @"
                    INSERT INTO vibe_history (app_id, entity_id, record_id, kind, utc, actor, field_name, field_label, old_display, new_display)
                    VALUES ($app, $entity, $record, $kind, $utc, $actor, $field, $label, $old, $new)", ct,
                    ("$app", app.Id), ("$entity", entity), ("$record", recordId), ("$kind", (long)e.Kind), ("$utc", Stamp(e.Utc)),
                    ("$actor", e.Actor ?? VibeHistoryActors.User), ("$field", e.FieldName), ("$label", e.FieldLabel),
                    ("$old", e.OldDisplay), ("$new", e.NewDisplay)).ConfigureAwait(false);
            }
            // Trimming runs in the same transaction as the inserts and keeps the highest seq
            // values, which are the newest because seq autoincrements. For example, with a limit
            // of 3, a record holding seq 1–3 that gains 4 and 5 keeps 3, 4 and 5.
            await ExecAsync(c, tx, @"
                DELETE FROM vibe_history WHERE app_id = $app AND entity_id = $entity AND record_id = $record AND seq NOT IN (
                    SELECT seq FROM vibe_history WHERE app_id = $app AND entity_id = $entity AND record_id = $record ORDER BY seq DESC LIMIT $keep)", ct,
                ("$app", app.Id), ("$entity", entity), ("$record", recordId), ("$keep", (long)VibeHistoryRetention.MaxEntriesPerRecord)).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>The record's history, oldest first.</summary>
    public Task<IReadOnlyList<VibeRecordHistoryEntry>> GetHistoryAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null) =>
        RunAsync<IReadOnlyList<VibeRecordHistoryEntry>>(async c =>
        {
            var list = new List<VibeRecordHistoryEntry>();
            // Ordering by seq gives insertion order, which is oldest first.
            await using var cmd = Command(c, null, @"
                SELECT kind, utc, actor, field_name, field_label, old_display, new_display FROM vibe_history
                WHERE app_id = $app AND entity_id = $entity AND record_id = $record ORDER BY seq",
                ("$app", app.Id), ("$entity", app.Entity(entityId).EntityId ?? string.Empty), ("$record", recordId));
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                // Kind is cast back from the integer written by AppendHistoryAsync.
                list.Add(new VibeRecordHistoryEntry
                {
                    Kind = (VibeHistoryKind)r.GetInt32(0),
                    Utc = ParseUtc(r.GetString(1)),
                    Actor = r.GetString(2),
                    FieldName = Text(r, 3),
                    FieldLabel = Text(r, 4),
                    OldDisplay = Text(r, 5),
                    NewDisplay = Text(r, 6),
                });
            }
            return list;
        }, ct);

    /// <summary>
    /// Turns a NULL column into null for the nullable text columns.
    /// </summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// RoundtripKind keeps the trailing Z that Stamp's "o" format writes, so values come back with
    /// UTC kind rather than being moved to local time.
    /// </summary>
    private static DateTime ParseUtc(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
