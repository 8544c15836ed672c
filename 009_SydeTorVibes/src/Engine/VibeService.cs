/*
 * Builds, stores and adjusts app definitions on an IVibeStore, with an optional assistant for
 * text-driven building and editing. New apps go Normalize → UniqueSlugAsync → store save. Schema
 * edits go through ReplaceEntityAsync, which carries field ids across before Normalize and the
 * store update. Pin, tool and web-domain settings are written through
 * VibeDefinitionWrites.PersistAsync with a change delegate. The static Normalize, Slugify,
 * Identifier, Clone and RawOf helpers are shared with the record and package parts of the class.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

/// <summary>
/// The Vibes engine behind <see cref="IVibeService"/>: builds apps (offline from the built-in templates), keeps their
/// definitions and schema migrations, and runs records, CSV, reports, automations, notifications and packages on an
/// <see cref="IVibeStore"/>. Assistant-driven building and editing fall back to the offline path while no assistant is
/// wired in.
/// </summary>
public sealed partial class VibeService : IVibeService
{
    private readonly IVibeStore _store;
    private readonly VibeAssistantAppBuilder? _assistant;

    public VibeService(IVibeStore store, VibeAssistantAppBuilder? assistant = null)
    {
        // A null store fails at construction, since every operation depends on it; a missing
        // assistant only switches building and editing to the offline path.
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _assistant = assistant;
    }

    public Task InitializeAsync(CancellationToken ct = default) => _store.InitializeAsync(ct);

    // ── Building ─────────────────────────────────────────────────────────────

    /// <summary>Through the assistant (<see cref="VibeAssistantAppBuilder"/>) when one is wired in, else the offline generator.</summary>
    public Task<VibeBuildResult> CreateAppFromTextAsync(string description, IReadOnlyList<SydeTor.Chat.ChatImageAttachment>? images = null, CancellationToken ct = default) =>
        _assistant is null ? CreateAppOfflineAsync(description, ct) : _assistant.CreateAsync(this, description, images, ct);

    public async Task<VibeBuildResult> CreateAppOfflineAsync(string description, CancellationToken ct = default)
    {
        // A blank description fails without building or saving anything.
        if (string.IsNullOrWhiteSpace(description))
        {
            return new VibeBuildResult { Success = false, Message = "Describe the app you want first." };
        }
        // A null template means no built-in template matched and a starter layout was built.
        var (app, template) = VibeAppTemplates.Build(description);
        app.SourcePrompt = description.Trim();
        await SaveNewAsync(app, ct).ConfigureAwait(false);
        return new VibeBuildResult
        {
            Success = true,
            App = app,
            Message = template is null
                ? $"Built “{app.Name}” with a simple starter layout — add or rename fields in the designer."
                : $"Built “{app.Name}” from the {template.Name} template.",
        };
    }

    /// <summary>Plain-English edits need the assistant (<see cref="VibeAssistantAppBuilder"/>); without one the app is left as it is.</summary>
    public async Task<VibeBuildResult> EditAppAsync(string appId, string changeRequest, IReadOnlyList<SydeTor.Chat.ChatImageAttachment>? images = null, CancellationToken ct = default)
    {
        if (_assistant is not null) return await _assistant.EditAsync(this, appId, changeRequest, images, ct).ConfigureAwait(false);
        // The app is read only to tell a deleted app apart from a missing assistant; both cases
        // return Success = false.
        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false);
        return new VibeBuildResult
        {
            Success = false,
            App = app,
            Message = app is null
                ? "That app no longer exists."
                : "Changing an app in plain English needs an assistant, and none is set up. You can still change its fields in the form designer.",
        };
    }

    // ── Apps ─────────────────────────────────────────────────────────────────

    public async Task<VibeAppDefinition> SaveAppAsync(VibeAppDefinition app, CancellationToken ct = default)
    {
        // The slug is recomputed on every save, but a slug this app already owns is kept, because
        // UniqueSlugAsync accepts a match with the same id.
        ArgumentNullException.ThrowIfNull(app);
        Normalize(app);
        app.Slug = await UniqueSlugAsync(app, ct).ConfigureAwait(false);
        // Whether the store has this id decides between insert and update.
        if (await _store.GetAppAsync(app.Id, ct).ConfigureAwait(false) is null)
        {
            await _store.SaveAppAsync(app, ct).ConfigureAwait(false);
        }
        else
        {
            await _store.UpdateAppAsync(app, ct).ConfigureAwait(false);
        }
        return app;
    }

    public async Task<(VibeAppDefinition App, VibeMigrationReport? Report)> UpdateAppSchemaAsync(string appId, VibeAppSchema newSchema, CancellationToken ct = default)
    {
        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("That app no longer exists.");
        return await ReplaceEntityAsync(app, app.Schema, newSchema, ct).ConfigureAwait(false);
    }

    public async Task<(VibeAppDefinition App, VibeMigrationReport? Report)> UpdateEntitySchemaAsync(string appId, string entityId, VibeAppSchema newSchema, CancellationToken ct = default)
    {
        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("That app no longer exists.");
        return await ReplaceEntityAsync(app, app.Entity(entityId), newSchema, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts <paramref name="newSchema"/> in the place of <paramref name="existing"/>, keeping field ids across the two so
    /// the store can tell a renamed or retyped field from a new one, and returns the store's migration report.
    /// </summary>
    private async Task<(VibeAppDefinition App, VibeMigrationReport? Report)> ReplaceEntityAsync(VibeAppDefinition app, VibeAppSchema existing, VibeAppSchema newSchema, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(newSchema);
        // The existing schema gets ids first so CarryOverIds has ids to copy onto matching fields.
        VibeSchemaReconciler.EnsureIds(existing);
        VibeSchemaReconciler.CarryOverIds(existing, newSchema);
        // Keeping the entity id keeps the stored records attached to the replaced schema.
        newSchema.EntityId = existing.EntityId;
        if (ReferenceEquals(existing, app.Schema))
        {
            app.Schema = newSchema;
        }
        else
        {
            // The entity is found by reference, so existing must be the very instance held in
            // SecondaryEntities.
            app.SecondaryEntities[app.SecondaryEntities.IndexOf(existing)] = newSchema;
        }
        Normalize(app);
        // The migration report is whatever the store's update returns.
        var report = await _store.UpdateAppAsync(app, ct).ConfigureAwait(false);
        return (app, report);
    }

    public Task<IReadOnlyList<VibeAppDefinition>> ListAppsAsync(CancellationToken ct = default) => _store.ListAppsAsync(ct);

    public async Task<VibeAppDefinition?> GetAppAsync(string id, CancellationToken ct = default) =>
        await _store.GetAppAsync(id, ct).ConfigureAwait(false);

    public async Task<VibeAppDefinition?> GetAppBySlugAsync(string slug, CancellationToken ct = default) =>
        await _store.GetAppBySlugAsync(slug, ct).ConfigureAwait(false);

    public Task DeleteAppAsync(string id, CancellationToken ct = default) => _store.DeleteAppAsync(id, ct);

    public async Task SetPinnedAsync(string id, bool pinned, CancellationToken ct = default)
    {
        var app = await _store.GetAppAsync(id, ct).ConfigureAwait(false);
        // An app that no longer exists is ignored silently.
        if (app is null) return;
        // Unlike the tool and domain setters, this does not catch InvalidOperationException from
        // the write.
        await VibeDefinitionWrites.PersistAsync(_store, app, a => a.Pinned = pinned, ct).ConfigureAwait(false);
    }

    public Task<bool> SetToolApprovalAsync(string appId, string toolName, bool approved, CancellationToken ct = default) =>
        ChangeToolAsync(appId, toolName, t => t.Approved = approved, ct);

    public Task<bool> SetToolAssistantExposureAsync(string appId, string toolName, bool exposed, CancellationToken ct = default) =>
        ChangeToolAsync(appId, toolName, t => t.ExposedToAssistant = exposed, ct);

    public async Task<bool> SetAllowedWebDomainsAsync(string appId, IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false);
        if (app is null) return false;
        // Blanks are dropped, and values are trimmed, lower-cased and deduplicated, so “ A.Test ”,
        // “a.test” and a blank entry become one “a.test”.
        var clean = (domains ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        try
        {
            await VibeDefinitionWrites.PersistAsync(_store, app, a => a.AllowedWebDomains = [.. clean], ct).ConfigureAwait(false);
            return true;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the write is reported as false.
            return false;
        }
    }

    /// <summary>Applies <paramref name="change"/> to the app's tool named <paramref name="toolName"/>; false when the app or tool is gone or the write kept conflicting.</summary>
    private async Task<bool> ChangeToolAsync(string appId, string toolName, Action<VibeAgentTool> change, CancellationToken ct)
    {
        var app = await _store.GetAppAsync(appId, ct).ConfigureAwait(false);
        // This early check avoids a write when the tool is already gone.
        if (app is null || FindTool(app, toolName) is null) return false;
        try
        {
            await VibeDefinitionWrites.PersistAsync(_store, app, a =>
            {
                // The tool is looked up again on the instance the delegate receives, and its
                // absence becomes InvalidOperationException so the call ends as false.
                var tool = FindTool(a, toolName) ?? throw new InvalidOperationException("The tool was removed.");
                change(tool);
            }, ct).ConfigureAwait(false);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // Tool names match case-insensitively.
        static VibeAgentTool? FindTool(VibeAppDefinition a, string name) =>
            a.Tools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Normalizes a new app, gives it a free slug and stores it.</summary>
    private async Task SaveNewAsync(VibeAppDefinition app, CancellationToken ct)
    {
        // Unlike SaveAppAsync, there is no existence check, so this always inserts.
        Normalize(app);
        app.Slug = await UniqueSlugAsync(app, ct).ConfigureAwait(false);
        await _store.SaveAppAsync(app, ct).ConfigureAwait(false);
    }

    // ── Normalization ────────────────────────────────────────────────────────

    /// <summary>
    /// Fills what a stored app needs: an id and a name, a distinct id per secondary entity, an id, label and name for every
    /// field (names distinct within the entity, none starting with the underscore the store keeps for itself).
    /// </summary>
    internal static void Normalize(VibeAppDefinition app)
    {
        if (string.IsNullOrWhiteSpace(app.Id)) app.Id = Guid.NewGuid().ToString("n");
        app.Name = string.IsNullOrWhiteSpace(app.Name) ? "Untitled app" : app.Name.Trim();
        app.Schema ??= new VibeAppSchema();
        app.SecondaryEntities ??= [];
        app.SecondaryEntities.RemoveAll(e => e is null);

        // The primary entity's id is seeded first so no secondary entity can take it; comparison
        // ignores case.
        var entityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { app.Schema.EntityId ?? string.Empty };
        foreach (var entity in app.SecondaryEntities)
        {
            // A blank or repeated id is replaced by a stem from the plural or singular name, so
            // two entities named “Tasks” become “tasks” and “tasks_2”.
            if (string.IsNullOrWhiteSpace(entity.EntityId) || !entityIds.Add(entity.EntityId))
            {
                var stem = Identifier(string.IsNullOrWhiteSpace(entity.EntityNamePlural) ? entity.EntityName : entity.EntityNamePlural, "entity");
                var id = stem;
                for (var n = 2; !entityIds.Add(id); n++) id = stem + "_" + n.ToString(CultureInfo.InvariantCulture);
                entity.EntityId = id;
            }
        }

        foreach (var entity in app.Entities)
        {
            entity.Fields ??= [];
            entity.Views ??= [];
            entity.RecordRules ??= [];
            entity.Automations ??= [];
            entity.CompositeUniqueSets ??= [];
            entity.Fields.RemoveAll(f => f is null);
            // Field ids are ensured before names change, so a renamed field keeps its identity.
            VibeSchemaReconciler.EnsureIds(entity);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in entity.Fields)
            {
                field.Options ??= [];
                // A missing label comes from the name, so “due_date” becomes “Due date”; with
                // neither label nor name, the label is “Field”.
                if (string.IsNullOrWhiteSpace(field.Label)) field.Label = string.IsNullOrWhiteSpace(field.Name) ? "Field" : Humanize(field.Name);
                var name = string.IsNullOrWhiteSpace(field.Name) ? Identifier(field.Label, "field") : field.Name.Trim();
                // A leading underscore is prefixed, so “_id” becomes “f_id”.
                if (name.StartsWith('_')) name = "f" + name;
                var unique = name;
                // Names are compared case-insensitively, so “title” then “Title” become “title”
                // and “Title_2”.
                for (var n = 2; !names.Add(unique); n++) unique = name + "_" + n.ToString(CultureInfo.InvariantCulture);
                field.Name = unique;
            }
        }
    }

    private async Task<string> UniqueSlugAsync(VibeAppDefinition app, CancellationToken ct)
    {
        // The store is queried until the slug is free or owned by this app, so with “my-tasks”
        // taken the result is “my-tasks-2”; the loop has no upper bound.
        var stem = Slugify(string.IsNullOrWhiteSpace(app.Slug) ? app.Name : app.Slug);
        var slug = stem;
        for (var n = 2; ; n++)
        {
            var other = await _store.GetAppBySlugAsync(slug, ct).ConfigureAwait(false);
            if (other is null || other.Id == app.Id) return slug;
            slug = stem + "-" + n.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static string Slugify(string? text)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? string.Empty).ToLowerInvariant())
        {
            // A run of other characters becomes one dash, and non-ASCII letters count as
            // separators, so “Café & Bar!” becomes “caf-bar”. An empty result gives “app”.
            if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var slug = sb.ToString().Trim('-');
        return slug.Length == 0 ? "app" : slug;
    }

    /// <summary>A snake_case identifier from a label, e.g. <c>due_date</c> for “Due date”.</summary>
    internal static string Identifier(string? text, string fallback)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? string.Empty).ToLowerInvariant())
        {
            // A run of other characters becomes one underscore.
            if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        var id = sb.ToString().Trim('_');
        if (id.Length == 0) return fallback;
        // A leading digit gets “f_”, so “2nd phone” becomes “f_2nd_phone”; empty input gives the
        // fallback.
        return char.IsAsciiDigit(id[0]) ? "f_" + id : id;
    }

    private static string Humanize(string name)
    {
        // Only the first character is upper-cased; a name made only of underscores comes back
        // unchanged.
        var text = name.Replace('_', ' ').Trim();
        return text.Length == 0 ? name : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>A deep copy through the definition's JSON form.</summary>
    internal static VibeAppDefinition Clone(VibeAppDefinition app) =>
        JsonSerializer.Deserialize(JsonSerializer.Serialize(app, VibeDefinitionJsonContext.Default.VibeAppDefinition),
            VibeDefinitionJsonContext.Default.VibeAppDefinition)!;

    /// <summary>
    /// A stored value as the text a user would type for it (lists as JSON arrays, dates round-trip), so it can go through
    /// <see cref="VibeRecordValidator"/> again unchanged.
    /// </summary>
    internal static string? RawOf(object? value) => value switch
    {
        null => null,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        JsonElement e => e.GetRawText(),
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        IEnumerable<string> list => JsonSerializer.Serialize(list.ToList()),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}
