/*
 * Runs the automation rules defined on entities, either in a sweep over every entity or for one
 * freshly saved record. Both paths turn a rule's conditions into query filters, let the store
 * select the matching records, and pass them to FireAsync, which tallies everything in a
 * VibeAutomationRunResult. Before acting on a record, FireAsync claims a fire key in the store,
 * and only a successful claim lets the rule notify or set fields. Set-field actions are gathered
 * into one copy of the record's stored values, validated together and written once.
 */
using System.Security.Cryptography;
using System.Text;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

public sealed partial class VibeService
{
    /// <summary>
    /// Evaluates every enabled automation of every entity once. A rule's conditions select the records it applies to; each
    /// (rule, record) pair fires at most once per fire key claimed in the store: per day for scheduled rules, per distinct
    /// record content for record-change rules. Firing sends the rule's notifications and sets its fields.
    /// </summary>
    public async Task<VibeAutomationRunResult> RunAutomationSweepAsync(VibeAppDefinition app, CancellationToken ct = default)
    {
        var result = new VibeAutomationRunResult();
        foreach (var entity in app.Entities)
        {
            // Record-change rules run in the sweep too. Their fingerprint keys stop a repeat fire
            // on content they have already seen.
            foreach (var rule in entity.Automations.Where(r => r is { Enabled: true }))
            {
                result.RulesEvaluated++;
                var query = new VibeQuery();
                query.Filters.AddRange(rule.Conditions.Where(c => c is not null));
                var matches = await _store.QueryRecordsAsync(app, query, ct, entity.EntityId).ConfigureAwait(false);
                await FireAsync(app, entity, rule, matches, result, ct).ConfigureAwait(false);
            }
        }
        return result;
    }

    /// <summary>Fires the entity's record-change automations whose conditions the just-saved record meets.</summary>
    private async Task RunChangeRulesAsync(VibeAppDefinition app, VibeAppSchema entity, VibeRecord record, CancellationToken ct)
    {
        // This result is never returned; change rules run here only for their effects.
        var result = new VibeAutomationRunResult();
        foreach (var rule in entity.Automations.Where(r => r is { Enabled: true, Trigger: VibeAutomationTrigger.RecordChange }))
        {
            var matches = new List<VibeRecord> { record };
            // With no conditions the saved record always applies. Otherwise it applies only if the
            // filtered query returns a record with its id.
            if (rule.Conditions.Count > 0)
            {
                var query = new VibeQuery();
                query.Filters.AddRange(rule.Conditions.Where(c => c is not null));
                matches = (await _store.QueryRecordsAsync(app, query, ct, entity.EntityId).ConfigureAwait(false))
                    .Where(r => r.Id == record.Id).ToList();
            }
            await FireAsync(app, entity, rule, matches, result, ct).ConfigureAwait(false);
        }
    }

    private async Task FireAsync(VibeAppDefinition app, VibeAppSchema entity, VibeAutomationRule rule, IEnumerable<VibeRecord> records,
        VibeAutomationRunResult result, CancellationToken ct)
    {
        foreach (var record in records)
        {
            result.RecordsMatched++;
            // Scheduled keys carry today's date, so a record fires at most once a day. Change keys
            // carry the content fingerprint, so a record fires again only after its stored values
            // differ.
            var key = rule.Trigger == VibeAutomationTrigger.Schedule
                ? $"{rule.Id}@{record.Id}@{VibeRelativeDates.Today:yyyy-MM-dd}"
                : $"{rule.Id}@{record.Id}@{Fingerprint(entity, record)}";
            if (!await _store.TryClaimAutomationFireAsync(app, key, ct).ConfigureAwait(false))
            {
                result.SkippedAlreadyFired++;
                continue;
            }
            result.Fired++;

            var notifications = new List<VibeNotification>();
            var update = new VibeRecord { Id = record.Id, EntityId = entity.EntityId };
            // The update starts from every stored value, so the whole record is validated and
            // written with the action values laid over it.
            foreach (var field in entity.Fields.Where(f => f.IsStored))
            {
                update.Values[field.Name] = RawOf(record[field.Name]);
            }
            var sets = 0;
            foreach (var action in rule.Actions.Where(a => a is not null))
            {
                if (action.Kind == VibeAutomationActionKind.SetField)
                {
                    var field = entity.Field(action.Field ?? string.Empty);
                    // Actions naming a missing, computed or auto-number field count as blocked,
                    // and the rule's other actions still run.
                    if (field is null || !field.IsStored || field.IsAutoNumber)
                    {
                        result.ActionsBlocked++;
                        continue;
                    }
                    update.Values[field.Name] = action.Value;
                    sets++;
                    continue;
                }
                notifications.Add(new VibeNotification
                {
                    AutomationId = rule.Id,
                    RecordId = record.Id,
                    Title = string.IsNullOrWhiteSpace(rule.Name) ? "Automation" : rule.Name,
                    Body = string.IsNullOrWhiteSpace(action.Message)
                        ? $"{VibeRecordValidator.TitleOf(entity, record)}: {rule.Describe(entity)}"
                        : action.Message,
                });
            }

            if (sets > 0)
            {
                // One failed validation blocks all of this rule's field sets, but its
                // notifications are still inserted.
                if (!VibeRecordValidator.ValidateAndCoerce(entity, update).IsValid)
                {
                    result.ActionsBlocked += sets;
                }
                else
                {
                    await _store.UpdateRecordAsync(app, update, ct, entity.EntityId).ConfigureAwait(false);
                    // The record is read back so AppendChangesAsync can compare the old and saved
                    // values; its returned count adds to FieldsSet.
                    var saved = await _store.GetRecordAsync(app, record.Id, ct, entity.EntityId).ConfigureAwait(false);
                    result.FieldsSet += await AppendChangesAsync(app, entity, record, saved, VibeHistoryActors.Automation, ct).ConfigureAwait(false);
                    if (rule.Trigger != VibeAutomationTrigger.Schedule)
                    {
                        // The rule's own write is no new change for it.
                        await _store.TryClaimAutomationFireAsync(app, $"{rule.Id}@{record.Id}@{Fingerprint(entity, saved)}", ct).ConfigureAwait(false);
                    }
                }
            }
            if (notifications.Count > 0)
            {
                await _store.InsertNotificationsAsync(app, notifications, ct).ConfigureAwait(false);
                result.NotificationsCreated += notifications.Count;
            }
        }
    }

    /// <summary>A short hash of the record's stored values: record-change rules fire once per distinct content.</summary>
    private static string Fingerprint(VibeAppSchema entity, VibeRecord record)
    {
        // The unit separator joins the name=value pairs. Only the first 16 hex characters of the
        // SHA-256 digest are kept.
        var text = string.Join("\u001f", entity.Fields.Where(f => f.IsStored).Select(f => f.Name + "=" + RawOf(record[f.Name])));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    }
}
