/*
 * Builds record tools bound to one app and an owner string, for that app's agents and for the
 * assistant, plus lookup helpers the chat services share. Reads go through QueryAsync, which picks
 * the entity, applies an optional search and returns a bounded page together with the full match
 * count. Writes go through IVibeService.CreateRecordAsync and UpdateRecordAsync. A failed
 * validation comes back to the model as an error string instead of an exception. Entity names fall
 * back to the app's first entity, and value keys may be field names or labels.
 */
using System.ComponentModel;
using System.Text.Json;
using SydeTor.Agent.Catalog;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// Tools over one app's records for its agents and for the assistant: read them (search, at most <see cref="MaxRecords"/>),
/// and, for agents, create and change them through <see cref="IVibeService"/> so the app's validation, history and
/// automations apply.
/// </summary>
internal static class VibeRecordTools
{
    /// <summary>
    /// Tool ids; each descriptor below is created under one of them.
    /// </summary>
    public const string Query = "vibe.query_records";
    public const string Create = "vibe.create_record";
    public const string Update = "vibe.update_record";

    /// <summary>Most records one read hands the model.</summary>
    public const int MaxRecords = 50;

    /// <summary>
    /// The description embeds the Entities line, so the model sees every entity and stored field
    /// name before it calls.
    /// </summary>
    public static ToolDescriptor QueryTool(IVibeService vibes, VibeAppDefinition app, string owner) =>
        ToolDescriptor.Create<RecordQueryInput, object>(Query, owner,
            $"Reads records of the app \"{app.Name}\" ({Entities(app)}), newest first, optionally only those matching a search text.",
            ToolCostClass.LocalRead, ToolSideEffect.ReadOnly,
            (input, ct) => QueryAsync(vibes, app, input.Entity, input.Search, input.Limit, ct));

    public static ToolDescriptor CreateTool(IVibeService vibes, VibeAppDefinition app, string owner) =>
        ToolDescriptor.Create<RecordCreateInput, object>(Create, owner,
            $"Adds a record to the app \"{app.Name}\". Values are keyed by field name.",
            ToolCostClass.Trivial, ToolSideEffect.WritesLocal,
            async (input, ct) =>
            {
                var entity = FindEntity(app, input.Entity);
                // Values are matched to this entity's fields; keys that match no field are still
                // sent for the service to judge.
                var record = new VibeRecord { EntityId = entity.EntityId, Values = ToValues(entity, input.Values) };
                var (ok, validation, saved) = await vibes.CreateRecordAsync(app, record, ct).ConfigureAwait(false);
                // Either { created } or { error } goes back to the model.
                return ok ? new { created = saved!.Id } : (object)new { error = Errors(validation) };
            });

    public static ToolDescriptor UpdateTool(IVibeService vibes, VibeAppDefinition app, string owner) =>
        ToolDescriptor.Create<RecordUpdateInput, object>(Update, owner,
            $"Changes fields of one record of the app \"{app.Name}\"; fields not given keep their values.",
            ToolCostClass.Trivial, ToolSideEffect.WritesLocal,
            async (input, ct) =>
            {
                var entity = FindEntity(app, input.Entity);
                var existing = await vibes.GetRecordAsync(app, input.Id, ct, entity.EntityId).ConfigureAwait(false);
                // The update sends a complete value set: existing values are turned back into raw
                // form and the given ones overwrite them. Record {title:"A", status:"Open"} with
                // input {"status":"Done"} is saved as {title:"A", status:"Done"}.
                var values = existing.Values.ToDictionary(v => v.Key, v => (object?)VibeService.RawOf(v.Value));
                foreach (var (name, value) in ToValues(entity, input.Values)) values[name] = value;
                var (ok, validation) = await vibes.UpdateRecordAsync(app, new VibeRecord { Id = existing.Id, EntityId = entity.EntityId, Values = values }, ct).ConfigureAwait(false);
                return ok ? new { updated = existing.Id } : (object)new { error = Errors(validation) };
            });

    public static async Task<object> QueryAsync(IVibeService vibes, VibeAppDefinition app, string? entityName, string? search, int? limit, CancellationToken ct)
    {
        // The same entity fallback applies as for writes, so an unknown entity name reads the
        // first entity.
        var entity = FindEntity(app, entityName);
        var query = new VibeQuery { Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim() };
        var records = await vibes.QueryRecordsAsync(app, query, ct, entity.EntityId).ConfigureAwait(false);
        // A missing limit gives 20, while 0 or -5 give 1 and 80 gives 50; total counts all matches
        // before the cut.
        var take = Math.Clamp(limit ?? 20, 1, MaxRecords);
        return new
        {
            entity = entity.EntityNamePlural,
            total = records.Count,
            records = records.Take(take).Select(r => new { id = r.Id, values = r.Values }),
        };
    }

    /// <summary>The entity named (singular, plural or id, ignoring case); the app's first entity when none or an unknown one is named.</summary>
    public static VibeAppSchema FindEntity(VibeAppDefinition app, string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? app.Schema
            : app.Entities.FirstOrDefault(e => string.Equals(e.EntityName, name.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.EntityNamePlural, name.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? app.Entity(name.Trim());

    /// <summary>The entities and their fields in one line, e.g. <c>Tasks: title, status, due_date</c>.</summary>
    public static string Entities(VibeAppDefinition app) =>
        string.Join("; ", app.Entities.Select(e => $"{e.EntityNamePlural}: {string.Join(", ", e.Fields.Where(f => f.IsStored).Select(f => f.Name))}"));

    /// <summary>Values keyed by field name (a label is accepted too) as the text a user would type.</summary>
    private static Dictionary<string, object?> ToValues(VibeAppSchema entity, Dictionary<string, JsonElement>? values)
    {
        // Case-insensitive keys, so "Status" and "status" collapse into one entry and the later
        // one wins.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in values ?? [])
        {
            // Name first, then label; an unknown key keeps its own spelling in the result.
            var field = entity.Field(key) ?? entity.Fields.FirstOrDefault(f => string.Equals(f.Label, key, StringComparison.OrdinalIgnoreCase));
            result[field?.Name ?? key] = VibeService.RawOf(value);
        }
        return result;
    }

    /// <summary>
    /// One line such as "title: message message", with field-less errors left unprefixed.
    /// </summary>
    private static string Errors(VibeValidationResult validation) =>
        string.Join(" ", validation.Errors.Select(e => e.Field is null ? e.Message : $"{e.Field}: {e.Message}"));
}

/// <summary>
/// Argument shape of the query tool.
/// </summary>
internal sealed class RecordQueryInput
{
    [Description("Entity to read; leave out for the app's first one")]
    public string? Entity { get; set; }

    [Description("Only records whose text contains this")]
    public string? Search { get; set; }

    [Description("How many records to return, at most 50")]
    public int? Limit { get; set; }
}

/// <summary>
/// Argument shape of the create tool; Values defaults to empty, so a call without values tries to
/// save an empty record.
/// </summary>
internal sealed class RecordCreateInput
{
    [Description("Entity to add to; leave out for the app's first one")]
    public string? Entity { get; set; }

    [Description("Field values keyed by field name")]
    public Dictionary<string, JsonElement> Values { get; set; } = new();
}

/// <summary>
/// Argument shape of the update tool; only the fields given in Values change.
/// </summary>
internal sealed class RecordUpdateInput
{
    [Description("Entity of the record; leave out for the app's first one")]
    public string? Entity { get; set; }

    [Description("Id of the record")]
    public string Id { get; set; } = string.Empty;

    [Description("The fields to change, keyed by field name")]
    public Dictionary<string, JsonElement> Values { get; set; } = new();
}
