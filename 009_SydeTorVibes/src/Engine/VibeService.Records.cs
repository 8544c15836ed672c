/*
 * Creates, edits, reads and deletes records of an app's entities. Creates and edits go through
 * ValidateAsync, which applies the schema rules and then checks that need stored data. The record
 * is then written together with history, either a Created row or one row per changed field, and
 * RunChangeRulesAsync runs on the saved record. Deleting is planned before anything is written.
 * GetDeleteImpactAsync reports restrict links, PlanDeleteAsync walks cascade chains into shared
 * delete and clear lists, and DeleteRecordAsync applies the clears and then the deletes. The
 * remaining methods resolve the entity through app.Entity and pass through to the store.
 */
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

public sealed partial class VibeService
{
    /// <summary>
    /// Change rules run only after a successful save; a failed validation returns false with its
    /// messages and nothing stored.
    /// </summary>
    public async Task<(bool Success, VibeValidationResult Validation, VibeRecord? Record)> CreateRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default)
    {
        var entity = app.Entity(record.EntityId);
        var (validation, saved) = await InsertAsync(app, entity, record, ct).ConfigureAwait(false);
        if (saved is null) return (false, validation, null);
        await RunChangeRulesAsync(app, entity, saved, ct).ConfigureAwait(false);
        return (true, validation, saved);
    }

    /// <summary>
    /// The stored version is read first because validation needs it for auto-number carry-over and
    /// workflow moves, and history needs it for the field diff.
    /// </summary>
    public async Task<(bool Success, VibeValidationResult Validation)> UpdateRecordAsync(VibeAppDefinition app, VibeRecord record, CancellationToken ct = default)
    {
        var entity = app.Entity(record.EntityId);
        // The record is pinned to the resolved entity id so the store calls below all target the
        // same entity.
        record.EntityId = entity.EntityId;
        var existing = await _store.GetRecordAsync(app, record.Id, ct, entity.EntityId).ConfigureAwait(false);
        if (existing is null)
        {
            var missing = new VibeValidationResult();
            missing.Add(null, "That record no longer exists.");
            return (false, missing);
        }
        // Because existing is passed, ValidateAsync applies the edit-only rules.
        var validation = await ValidateAsync(app, entity, record, existing, ct).ConfigureAwait(false);
        if (!validation.IsValid) return (false, validation);

        await _store.UpdateRecordAsync(app, record, ct, entity.EntityId).ConfigureAwait(false);
        // Re-reading gives history and the change rules the stored, coerced values rather than the
        // caller's input.
        var saved = await _store.GetRecordAsync(app, record.Id, ct, entity.EntityId).ConfigureAwait(false);
        // History is written before the change rules run, with the user as actor.
        await AppendChangesAsync(app, entity, existing, saved, VibeHistoryActors.User, ct).ConfigureAwait(false);
        await RunChangeRulesAsync(app, entity, saved, ct).ConfigureAwait(false);
        return (true, validation);
    }

    /// <summary>
    /// A missing record throws KeyNotFoundException instead of returning null.
    /// </summary>
    public async Task<VibeRecord> GetRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null) =>
        await _store.GetRecordAsync(app, recordId, ct, app.Entity(entityId).EntityId).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("That record no longer exists.");

    /// <summary>
    /// A null query becomes an empty one here, whereas CountRecordsAsync hands null to the store as
    /// is.
    /// </summary>
    public Task<IReadOnlyList<VibeRecord>> QueryRecordsAsync(VibeAppDefinition app, VibeQuery query, CancellationToken ct = default, string? entityId = null) =>
        _store.QueryRecordsAsync(app, query ?? new VibeQuery(), ct, app.Entity(entityId).EntityId);

    public Task<int> CountRecordsAsync(VibeAppDefinition app, VibeQuery? query = null, CancellationToken ct = default, string? entityId = null) =>
        _store.CountRecordsAsync(app, query, ct, app.Entity(entityId).EntityId);

    /// <summary>
    /// The search goes to the store, but titles, culture-aware case-insensitive sorting and the
    /// limit are applied in memory over the whole result; a limit of -5 becomes 0 and yields an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<(string Id, string Title)>> ListReferenceTargetsAsync(VibeAppDefinition app, string targetEntityId, string? search = null, int limit = 50, CancellationToken ct = default)
    {
        var target = app.Entity(targetEntityId);
        var records = await _store.QueryRecordsAsync(app, new VibeQuery { Search = search }, ct, target.EntityId).ConfigureAwait(false);
        return records
            .Select(r => (r.Id, VibeRecordValidator.TitleOf(target, r)))
            .OrderBy(x => x.Item2, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Max(0, limit))
            .ToList();
    }

    public Task<IReadOnlyDictionary<string, string>> ResolveReferenceTitlesAsync(VibeAppDefinition app, string targetEntityId, IReadOnlyCollection<string> recordIds, CancellationToken ct = default) =>
        _store.ResolveReferenceTitlesAsync(app, app.Entity(targetEntityId), recordIds, ct);

    public Task<IReadOnlyList<VibeRecordHistoryEntry>> GetHistoryAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null) =>
        _store.GetHistoryAsync(app, recordId, ct, app.Entity(entityId).EntityId);

    public Task<VibeReportResult> ComputeReportAsync(VibeAppDefinition app, string entityId, VibeView view, CancellationToken ct = default) =>
        _store.ComputeReportAsync(app, app.Entity(entityId), view, ct);

    public Task<IReadOnlyList<VibeNotification>> ListNotificationsAsync(VibeAppDefinition app, bool unreadOnly = false, int limit = 100, CancellationToken ct = default) =>
        _store.ListNotificationsAsync(app, unreadOnly, limit, ct);

    public Task MarkNotificationsReadAsync(VibeAppDefinition app, IReadOnlyCollection<string>? ids = null, CancellationToken ct = default) =>
        _store.MarkNotificationsReadAsync(app, ids, ct);

    /// <summary>Validates and stores a new record with its creation history row; the stored record is null when validation failed.</summary>
    private async Task<(VibeValidationResult Validation, VibeRecord? Saved)> InsertAsync(VibeAppDefinition app, VibeAppSchema entity, VibeRecord record, CancellationToken ct)
    {
        // Pinning the entity id and giving a blank id a fresh GUID before validation means the
        // uniqueness checks exclude this record's own id; an id the caller supplied is kept.
        record.EntityId = entity.EntityId;
        if (string.IsNullOrWhiteSpace(record.Id)) record.Id = Guid.NewGuid().ToString("n");
        var validation = await ValidateAsync(app, entity, record, null, ct).ConfigureAwait(false);
        if (!validation.IsValid) return (validation, null);
        var saved = await _store.InsertRecordAsync(app, record, ct, entity.EntityId).ConfigureAwait(false);
        // The Created row uses the id of the record the store returned.
        await _store.AppendHistoryAsync(app, saved.Id,
            [new VibeRecordHistoryEntry { Kind = VibeHistoryKind.Created, Actor = VibeHistoryActors.User }], ct, entity.EntityId).ConfigureAwait(false);
        return (validation, saved);
    }

    /// <summary>
    /// The schema's rules (<see cref="VibeRecordValidator"/>: types, required, options, bounds, patterns, record rules),
    /// then the ones that need the stored records: unique fields and auto numbers, composite-unique sets, and workflow moves
    /// (a state that lists its next states allows only those). A new workflow record without a state starts in the initial
    /// one; an edit that leaves an auto number blank keeps the stored number.
    /// </summary>
    private async Task<VibeValidationResult> ValidateAsync(VibeAppDefinition app, VibeAppSchema entity, VibeRecord record, VibeRecord? existing, CancellationToken ct)
    {
        // This pre-pass fills values before the validator sees the record, so the filled values
        // are validated like typed ones.
        foreach (var field in entity.Fields)
        {
            // On an edit, an auto number for which VibeAutoNumber.NeedsValue reports no value is
            // given the stored value back as raw text.
            if (existing is not null && field.IsAutoNumber && VibeAutoNumber.NeedsValue(field, record))
            {
                record.Values[field.Name] = RawOf(existing[field.Name]);
            }
            // On a create, a workflow field that is blank and has no default starts in its initial
            // state; a field with a default is left for the validator.
            if (existing is null && field.IsWorkflow && string.IsNullOrWhiteSpace(RawOf(record[field.Name])) && string.IsNullOrWhiteSpace(field.DefaultValue))
            {
                record.Values[field.Name] = field.Workflow!.InitialState;
            }
        }

        // If the schema rules fail, the store-backed checks are skipped, so only schema messages
        // come back.
        var validation = VibeRecordValidator.ValidateAndCoerce(entity, record);
        if (!validation.IsValid) return validation;

        if (existing is not null)
        {
            foreach (var field in entity.Fields.Where(f => f.IsWorkflow))
            {
                var from = existing[field.Name] as string;
                var to = record[field.Name] as string;
                // Moves are checked only on edits, and only from a non-blank stored state to a
                // different one (compared case-insensitively).
                if (string.IsNullOrWhiteSpace(from) || string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) continue;
                var state = field.Workflow!.States.FirstOrDefault(s => string.Equals(s.Name, from, StringComparison.OrdinalIgnoreCase));
                // For example, from “Open” with Next = [“Doing”], a move to “Done” adds an error.
                // A state with an empty Next list, or a state not found in the workflow, allows
                // any move. A null target counts as an empty string.
                if (state is { Next.Count: > 0 } && !state.Next.Contains(to ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                {
                    validation.Add(field.Name, $"{field.Label} can't move from “{from}” to “{to}”.");
                }
            }
        }

        // Blank values are skipped, so several records may leave a unique field empty.
        foreach (var field in entity.Fields.Where(f => f.IsStored && (f.Unique || f.IsAutoNumber)))
        {
            var raw = RawOf(record[field.Name]);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (await TakenAsync(app, entity, record.Id, [(field, raw)], ct).ConfigureAwait(false))
            {
                validation.Add(field.Name, $"{field.Label} must be unique — “{VibeValueCoercion.ToDisplay(field, record[field.Name])}” is already used.");
            }
        }

        // Sets with fewer than two names are ignored, and the pattern also excludes null sets.
        foreach (var set in entity.CompositeUniqueSets.Where(s => s is { Count: > 1 }))
        {
            var fields = set.Select(entity.Field).ToList();
            // A set naming an unknown or non-stored field is skipped as a whole.
            if (fields.Any(f => f is null || !f.IsStored)) continue;
            var keys = fields.Select(f => (f!, RawOf(record[f!.Name]))).ToList();
            // The check is skipped only when every value is blank; a partly blank set is still
            // checked with its blank values as filters.
            if (keys.All(k => string.IsNullOrWhiteSpace(k.Item2))) continue;
            if (await TakenAsync(app, entity, record.Id, keys, ct).ConfigureAwait(false))
            {
                // This produces, for example, “Another Task already has this Title and Due date.”
                validation.Add(null, $"Another {entity.EntityName} already has this {string.Join(" and ", fields.Select(f => f!.Label))}.");
            }
        }
        return validation;
    }

    /// <summary>True when another record of the entity holds all of these values (ignoring case).</summary>
    private async Task<bool> TakenAsync(VibeAppDefinition app, VibeAppSchema entity, string recordId, IReadOnlyList<(VibeField Field, string? Raw)> keys, CancellationToken ct)
    {
        var query = new VibeQuery();
        // Each key becomes a case-insensitive equality filter on its field.
        query.Filters.AddRange(keys.Select(k => new VibeViewFilter { Field = k.Field.Name, Op = VibeFilterOp.EqualsCaseInsensitive, Value = k.Raw }));
        var matches = await _store.QueryRecordsAsync(app, query, ct, entity.EntityId).ConfigureAwait(false);
        // Excluding the record's own id stops an edit from colliding with its own stored value.
        return matches.Any(r => r.Id != recordId);
    }

    /// <summary>Writes one history row per stored field whose display value changed; returns how many.</summary>
    private async Task<int> AppendChangesAsync(VibeAppDefinition app, VibeAppSchema entity, VibeRecord before, VibeRecord after, string actor, CancellationToken ct)
    {
        var entries = new List<VibeRecordHistoryEntry>();
        foreach (var field in entity.Fields.Where(f => f.IsStored))
        {
            var old = VibeValueCoercion.ToDisplay(field, before[field.Name]);
            var now = VibeValueCoercion.ToDisplay(field, after[field.Name]);
            // Comparing ordinal display text records only changes a user could see; two values
            // that display the same produce no row.
            if (string.Equals(old, now, StringComparison.Ordinal)) continue;
            entries.Add(new VibeRecordHistoryEntry
            {
                Kind = VibeHistoryKind.Updated,
                Actor = actor,
                FieldName = field.Name,
                FieldLabel = field.Label,
                OldDisplay = old,
                NewDisplay = now,
            });
        }
        // The store is called even when no field changed, with an empty list.
        await _store.AppendHistoryAsync(app, after.Id, entries, ct, entity.EntityId).ConfigureAwait(false);
        return entries.Count;
    }

    // ── Deleting ─────────────────────────────────────────────────────────────

    public async Task<VibeDeleteImpact> GetDeleteImpactAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null)
    {
        var impact = new VibeDeleteImpact();
        var entity = app.Entity(entityId);
        foreach (var (other, field, records) in await DependentsAsync(app, entity, recordId, ct).ConfigureAwait(false))
        {
            var item = new VibeDeleteImpactItem
            {
                EntityId = other.EntityId,
                EntityName = other.EntityName,
                EntityNamePlural = other.EntityNamePlural,
                FieldName = field.Name,
                FieldLabel = field.Label,
                Policy = field.OnDelete,
                Count = records.Count,
            };
            // Only restrict links block here. A restrict link further down a cascade chain is
            // caught later by PlanDeleteAsync.
            if (field.OnDelete == VibeDeletePolicy.Restrict)
            {
                item.Blocked = true;
                item.Reason = $"{item.CountedNoun} still link to it through “{item.FieldLabel}”. Remove those links first.";
                impact.Allowed = false;
            }
            impact.Items.Add(item);
        }
        return impact;
    }

    /// <summary>
    /// Deletes the record after applying each referencing field's policy: cascade deletes the linked records (and theirs in
    /// turn), clear-reference unlinks them, restrict blocks. Nothing is changed unless the whole chain is allowed.
    /// </summary>
    public async Task<VibeDeleteResult> DeleteRecordAsync(VibeAppDefinition app, string recordId, CancellationToken ct = default, string? entityId = null)
    {
        var entity = app.Entity(entityId);
        var impact = await GetDeleteImpactAsync(app, recordId, ct, entity.EntityId).ConfigureAwait(false);
        if (!impact.Allowed)
        {
            // When the impact carries no summary of its own, a generic message is used.
            return VibeDeleteResult.Blocked(impact, string.IsNullOrWhiteSpace(impact.BlockedSummary) ? "Other records still depend on this one." : impact.BlockedSummary);
        }

        var deletes = new List<(VibeAppSchema Entity, string Id)>();
        var clears = new List<(VibeAppSchema Entity, VibeField Field, VibeRecord Record, string TargetId)>();
        // The plan fills both lists and writes nothing; a non-null reason stops the delete before
        // any change.
        var blocked = await PlanDeleteAsync(app, entity, recordId, deletes, clears, ct).ConfigureAwait(false);
        if (blocked is not null) return VibeDeleteResult.Blocked(impact, blocked);

        var cleared = 0;
        // Keys pair entity id with record id, so a record due for deletion anyway is not unlinked
        // first.
        var deleting = deletes.Select(d => (d.Entity.EntityId, d.Id)).ToHashSet();
        foreach (var (other, field, record, targetId) in clears)
        {
            if (deleting.Contains((other.EntityId, record.Id))) continue;
            // The record is re-read because an earlier clear in this loop may already have changed
            // it, for example when it links through two fields.
            var current = await _store.GetRecordAsync(app, record.Id, ct, other.EntityId).ConfigureAwait(false);
            if (current is null) continue;
            var update = new VibeRecord { Id = current.Id, EntityId = other.EntityId };
            // A multi-value reference loses only the target id, so [“a”, “b”] with target “a”
            // becomes [“b”]; any other value is set to null.
            update.Values[field.Name] = current[field.Name] is IEnumerable<string> ids
                ? ids.Where(id => id != targetId).ToList()
                : null;
            await _store.UpdateRecordAsync(app, update, ct, other.EntityId).ConfigureAwait(false);
            var saved = await _store.GetRecordAsync(app, current.Id, ct, other.EntityId).ConfigureAwait(false);
            await AppendChangesAsync(app, other, current, saved, VibeHistoryActors.User, ct).ConfigureAwait(false);
            cleared++;
        }
        // Links are cleared before anything is deleted, and deletes run in plan order with the
        // root record first.
        foreach (var (target, id) in deletes)
        {
            await _store.DeleteRecordAsync(app, id, ct, target.EntityId).ConfigureAwait(false);
        }
        return VibeDeleteResult.Success(impact, deletes.Count, cleared);
    }

    /// <summary>Collects the records a delete removes and the links it clears; returns why it is blocked, or null.</summary>
    private async Task<string?> PlanDeleteAsync(VibeAppDefinition app, VibeAppSchema entity, string recordId,
        List<(VibeAppSchema Entity, string Id)> deletes, List<(VibeAppSchema Entity, VibeField Field, VibeRecord Record, string TargetId)> clears, CancellationToken ct)
    {
        // An already planned record returns at once, which ends cycles and self-references and
        // keeps the list free of duplicates.
        if (deletes.Any(d => ReferenceEquals(d.Entity, entity) && d.Id == recordId)) return null;
        deletes.Add((entity, recordId));
        foreach (var (other, field, records) in await DependentsAsync(app, entity, recordId, ct).ConfigureAwait(false))
        {
            foreach (var record in records)
            {
                switch (field.OnDelete)
                {
                    case VibeDeletePolicy.Cascade:
                        // A cascade recurses into the linking record, and any block found deeper
                        // aborts the whole plan.
                        var reason = await PlanDeleteAsync(app, other, record.Id, deletes, clears, ct).ConfigureAwait(false);
                        if (reason is not null) return reason;
                        break;
                    case VibeDeletePolicy.ClearReference:
                        // The clear remembers the id being deleted so only that link is removed
                        // later.
                        clears.Add((other, field, record, recordId));
                        break;
                    // Restrict, and any other policy, blocks unless the linking record is already
                    // in the delete list.
                    default:
                        if (!deletes.Any(d => ReferenceEquals(d.Entity, other) && d.Id == record.Id))
                        {
                            return $"“{VibeRecordValidator.TitleOf(other, record)}” still links to a record being deleted through “{field.Label}”.";
                        }
                        break;
                }
            }
        }
        return null;
    }

    /// <summary>Per local reference field that targets <paramref name="entity"/>, the other records that point at <paramref name="recordId"/>.</summary>
    private async Task<List<(VibeAppSchema Entity, VibeField Field, IReadOnlyList<VibeRecord> Records)>> DependentsAsync(
        VibeAppDefinition app, VibeAppSchema entity, string recordId, CancellationToken ct)
    {
        var result = new List<(VibeAppSchema, VibeField, IReadOnlyList<VibeRecord>)>();
        foreach (var other in app.Entities)
        {
            // Every entity's local reference fields are scanned, and a field matches when its
            // target resolves to this same schema object.
            foreach (var field in other.Fields.Where(f => f.Type == VibeFieldType.Reference && !f.IsExternalReference && ReferenceEquals(app.Entity(f.ReferenceEntityId), entity)))
            {
                var query = new VibeQuery();
                query.Filters.Add(new VibeViewFilter { Field = field.Name, Op = VibeFilterOp.Equals, Value = recordId });
                // When an entity references itself, the record being deleted is dropped from its
                // own dependents.
                var records = (await _store.QueryRecordsAsync(app, query, ct, other.EntityId).ConfigureAwait(false))
                    .Where(r => !(ReferenceEquals(other, entity) && r.Id == recordId))
                    .ToList();
                // Fields with no linking records are left out, so callers only see groups that
                // have at least one record.
                if (records.Count > 0) result.Add((other, field, records));
            }
        }
        return result;
    }
}
