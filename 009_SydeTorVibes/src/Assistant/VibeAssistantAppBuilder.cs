/*
 * Turns plain-English requests into app definitions through the routed assistant. Creation asks
 * for a JSON blueprint matching AppSchema, converts it with ToDefinition (entities, fields,
 * workflows, views, agents, and a built-in kind through ApplyKind) and saves it. A refused
 * blueprint or failed call falls back to the engine's offline generator with a warning. Editing
 * takes one of two paths chosen by Settings: a built-in kind has its spec merged from a partial
 * JSON answer, while a record app gets a list of changes applied one at a time by Apply. The app
 * is saved only if something changed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Chat;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Builder;

/// <summary>
/// Builds and edits apps from plain English with the assistant routed for <see cref="FunctionType"/>: creation asks for a
/// <see cref="VibeAppBlueprint"/> (schema, workflows, agents), checks and normalizes it and saves the app, falling back to the
/// offline generator when no assistant is set up or its answer is rejected; an edit asks for a list of changes
/// (<see cref="VibeAppEditBlueprint"/>) and applies those that fit the app, or for an app of a built-in kind for the
/// settings of its spec that change.
/// </summary>
public sealed class VibeAssistantAppBuilder
{
    /// <summary>
    /// The function type the router uses to pick the builder's model, for both creation and edits.
    /// </summary>
    public const string FunctionType = "vibe-builder";

    /// <summary>
    /// The same type list twice: as words for prompt text and as a quoted JSON enum for AppSchema.
    /// ParseFieldType maps each word to the enum by dropping underscores and ignoring case, so a
    /// word added here needs a matching VibeFieldType.
    /// </summary>
    private const string FieldTypeWords = "text, long_text, number, integer, boolean, date, date_time, select, multi_select, url, email, phone, currency, rating, reference, attachment, auto_number, percent";
    private const string FieldTypes = "\"text\",\"long_text\",\"number\",\"integer\",\"boolean\",\"date\",\"date_time\",\"select\",\"multi_select\",\"url\",\"email\",\"phone\",\"currency\",\"rating\",\"reference\",\"attachment\",\"auto_number\",\"percent\"";

    /// <summary>
    /// JSON Schema handed to JsonContract in the creation prompt. It requires a name and at least
    /// one entity with at least one field, and limits field types to FieldTypes. The built-in kinds
    /// are open objects whose settings are listed only in their descriptions. ToDefinition still
    /// checks the answer, so a reply that ignores the schema is refused rather than saved.
    /// </summary>
    private const string AppSchema =
        "{\"type\":\"object\",\"required\":[\"name\",\"entities\"],\"properties\":{" +
        "\"name\":{\"type\":\"string\",\"description\":\"Short name of the app\"}," +
        "\"description\":{\"type\":\"string\"}," +
        "\"icon\":{\"type\":\"string\",\"description\":\"One emoji\"}," +
        "\"entities\":{\"type\":\"array\",\"minItems\":1,\"items\":{\"type\":\"object\",\"required\":[\"name\",\"fields\"],\"properties\":{" +
        "\"name\":{\"type\":\"string\",\"description\":\"What one record is, singular\"}," +
        "\"plural\":{\"type\":\"string\"}," +
        "\"fields\":{\"type\":\"array\",\"minItems\":1,\"items\":{\"type\":\"object\",\"required\":[\"label\",\"type\"],\"properties\":{" +
        "\"label\":{\"type\":\"string\"}," +
        "\"type\":{\"type\":\"string\",\"enum\":[" + FieldTypes + "]}," +
        "\"required\":{\"type\":\"boolean\"}," +
        "\"options\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"The choices of a select field\"}," +
        "\"references\":{\"type\":\"string\",\"description\":\"For a reference field: the name of the entity it points at\"}}}}," +
        "\"workflowField\":{\"type\":\"string\",\"description\":\"Label of the select field that holds the record's state\"}," +
        "\"workflow\":{\"type\":\"object\",\"properties\":{" +
        "\"states\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"required\":[\"name\"],\"properties\":{\"name\":{\"type\":\"string\"},\"isInitial\":{\"type\":\"boolean\"},\"isApproved\":{\"type\":\"boolean\"},\"next\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}}}}}," +
        "\"guards\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"required\":[\"to\"],\"properties\":{\"from\":{\"type\":\"string\"},\"to\":{\"type\":\"string\"},\"requireFields\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"message\":{\"type\":\"string\"}}}}}}}}}," +
        "\"agents\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"required\":[\"name\",\"instruction\"],\"properties\":{" +
        "\"name\":{\"type\":\"string\"},\"instruction\":{\"type\":\"string\"}," +
        "\"timesOfDay\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"HH:mm times at which it runs by itself\"}," +
        "\"weekdaysOnly\":{\"type\":\"boolean\"}}}}," +
        "\"game\":{\"type\":\"object\",\"description\":\"Only for a maze chase or arcade game: title, theme, lives, enemySpeed, enemyAggression, enemiesRoamWholeMaze, map (rows of text), playerColor, wallColor, pelletColor, powerColor, enemyColor, backgroundColor\"}," +
        "\"launcher\":{\"type\":\"object\",\"description\":\"Only for a launcher of the installed apps: title, description, allowLaunch\"}," +
        "\"systemTroubleshooter\":{\"type\":\"object\",\"description\":\"Only for a system troubleshooter: title, description, allowDiagnostics, allowScreenshots, allowProcessInspection, allowNetworkInspection, allowSuggestedFixes\"}," +
        "\"calendarWeather\":{\"type\":\"object\",\"description\":\"Only for the weather at the calendar's events: title, description, days, includeDaysWithoutEvents, defaultLocation, showHourly\"}}}";

    /// <summary>
    /// Schema of an edit answer: each change needs an action, a field and a value. An entity left
    /// out means the app's main entity, and Apply maps each action to an app-level change or a form
    /// operation.
    /// </summary>
    private const string EditSchema =
        "{\"type\":\"object\",\"required\":[\"changes\"],\"properties\":{\"changes\":{\"type\":\"array\",\"minItems\":1,\"items\":{\"type\":\"object\",\"required\":[\"action\",\"field\",\"value\"],\"properties\":{" +
        "\"action\":{\"type\":\"string\",\"enum\":[\"add_field\",\"remove_field\",\"rename_field\",\"set_type\",\"set_required\",\"set_options\",\"move_field\",\"set_width\",\"add_entity\",\"rename_app\",\"add_agent\"]}," +
        "\"entity\":{\"type\":\"string\",\"description\":\"Name of the entity the change is on; leave it out for the first one\"}," +
        "\"field\":{\"type\":\"string\",\"description\":\"Label of the field; the new entity's name for add_entity, the agent's name for add_agent, the new app name for rename_app\"}," +
        "\"value\":{\"type\":\"string\",\"description\":\"add_field and set_type: the field type (" + FieldTypeWords + "); rename_field: the new label; set_required: true or false; move_field: the field to move it above; set_width: full or half; add_agent: its instruction\"}," +
        "\"options\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"set_options: the choices; add_agent: HH:mm times at which it runs by itself\"}}}}}}";

    /// <summary>
    /// Null means no assistant: creation goes offline and edits are refused.
    /// </summary>
    private readonly ILlmRouter? _router;

    public VibeAssistantAppBuilder(ILlmRouter? router = null)
    {
        _router = router;
    }

    /// <summary>Creates the app through the assistant, or offline through <paramref name="engine"/> when that is not possible.</summary>
    public async Task<VibeBuildResult> CreateAsync(IVibeService engine, string description, IReadOnlyList<ChatImageAttachment>? images, CancellationToken ct)
    {
        // A blank description also skips the assistant; the offline generator gets it as it is.
        if (_router is null || string.IsNullOrWhiteSpace(description))
            return await engine.CreateAppOfflineAsync(description, ct).ConfigureAwait(false);

        // Every path through the try either sets designed or returns; rejection is read only when
        // designed is null.
        VibeAppDefinition? designed;
        string rejection;
        try
        {
            // The prompt joins the design instruction, the JSON contract for AppSchema, a note
            // when images are attached, and the trimmed description. The images themselves go to
            // AskJsonAsync.
            var prompt =
                "You design small record-keeping apps. Turn the description into the app's entities (tables), their fields, " +
                "the workflow of a record's state where the description implies one, and agents only for work the description asks to run by itself. " +
                "When it asks for a game, a launcher of installed apps, a system troubleshooter or a calendar weather view, give that one's settings too ({} keeps the defaults).\n" +
                VibeAssistantCalls.JsonContract(AppSchema) +
                (images is { Count: > 0 } ? "The attached images show what the app should look like or hold.\n" : "") +
                "Description: " + description.Trim();
            // A JsonException from this call is reported as an answer that is not the design asked
            // for.
            var blueprint = await VibeAssistantCalls.AskJsonAsync<VibeAppBlueprint>(_router, FunctionType, prompt, images, ct).ConfigureAwait(false);
            (designed, var problem) = ToDefinition(blueprint);
            // Written before the outcome is known and used only when ToDefinition refused the
            // blueprint; it then names the problem, e.g. "no entity with named fields".
            rejection = $"The assistant's design was not usable ({problem})";
        }
        catch (LlmRouteSelectionBlockedException)
        {
            // No assistant is set up: the offline generator builds it, as if none had been asked.
            return await engine.CreateAppOfflineAsync(description, ct).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            (designed, rejection) = (null, $"The assistant's answer was not the app design asked for ({ex.Message})");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            (designed, rejection) = (null, $"The assistant could not be used ({ex.Message})");
        }

        // The trimmed description is stored as the app's source prompt before saving; the result
        // returns the app the engine saved.
        if (designed is not null)
        {
            designed.SourcePrompt = description.Trim();
            var saved = await engine.SaveAppAsync(designed, ct).ConfigureAwait(false);
            return new VibeBuildResult { Success = true, App = saved, Message = $"Built “{saved.Name}” with the assistant." };
        }

        // Fallback for a refused design or a failed call. The warning is added only when offline
        // creation succeeds; a failed offline result is returned as the engine gave it.
        var offline = await engine.CreateAppOfflineAsync(description, ct).ConfigureAwait(false);
        if (offline.Success)
            offline.Warning = rejection + ", so the offline designer built this app. Open it to check the fields, or try again.";
        return offline;
    }

    /// <summary>
    /// Asks the assistant for the changes <paramref name="changeRequest"/> means and saves the app with those that apply; for
    /// an app of a built-in kind, for the settings of its spec that change, which replace the current ones.
    /// </summary>
    public async Task<VibeBuildResult> EditAsync(IVibeService engine, string appId, string changeRequest, IReadOnlyList<ChatImageAttachment>? images, CancellationToken ct)
    {
        // A missing app, a blank request and a missing router each return failure without a model
        // call; only the last two return the app.
        var app = await engine.GetAppAsync(appId, ct).ConfigureAwait(false);
        if (app is null) return new VibeBuildResult { Success = false, Message = "That app no longer exists." };
        if (string.IsNullOrWhiteSpace(changeRequest)) return new VibeBuildResult { Success = false, App = app, Message = "Say what should change first." };
        const string noAssistant = "Changing an app in plain English needs an assistant, and none is set up. You can still change its fields in the form designer.";
        if (_router is null) return new VibeBuildResult { Success = false, App = app, Message = noAssistant };

        // Non-null only for an app of a built-in kind, which takes the settings path; a record app
        // takes the change-list path.
        var settings = Settings(app);
        VibeAppEditBlueprint? edit = null;
        (object Spec, List<string> Changes)? settingsEdit = null;
        try
        {
            if (settings is not null)
            {
                // The model sees the current settings and a schema in which every property is
                // optional, so its answer names only the settings to change.
                var answer = await VibeAssistantCalls.AskJsonAsync<JsonObject>(_router, FunctionType,
                    "You change the settings of an app. These are its settings now:\n" +
                    JsonSerializer.Serialize(settings, VibeAssistantCalls.Json) + "\n" +
                    "Give the settings the change request changes, with their new values, and leave the others out.\n" +
                    VibeAssistantCalls.JsonContract(SettingsSchema(settings)) +
                    "Change request: " + changeRequest.Trim(), images, ct).ConfigureAwait(false);
                settingsEdit = Merge(settings, answer);
            }
            else
            {
                // The model sees the app's outline, so it can name entities and fields as they
                // stand.
                var prompt =
                    "You change small record-keeping apps. This is the app now:\n" +
                    JsonSerializer.Serialize(Outline(app), VibeAssistantCalls.Json) + "\n" +
                    "Turn the change request into changes to it.\n" +
                    VibeAssistantCalls.JsonContract(EditSchema) +
                    "Change request: " + changeRequest.Trim();
                // A reply that cannot be read as a change list throws JsonException and gets the
                // same reply as a bad settings value.
                edit = await VibeAssistantCalls.AskJsonAsync<VibeAppEditBlueprint>(_router, FunctionType, prompt, images, ct).ConfigureAwait(false);
            }
        }
        catch (LlmRouteSelectionBlockedException)
        {
            return new VibeBuildResult { Success = false, App = app, Message = noAssistant };
        }
        catch (JsonException)
        {
            return new VibeBuildResult { Success = false, App = app, Message = "The assistant's answer was not a change I can apply. Try saying it another way." };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new VibeBuildResult { Success = false, App = app, Message = "The assistant could not be used: " + ex.Message };
        }

        // An empty change list means every value stayed as it was. Otherwise exactly one of the
        // four spec properties, the one matching the merged spec's type, is replaced, and the
        // other three keep their values.
        if (settingsEdit is var (spec, changes))
        {
            if (changes.Count == 0) return new VibeBuildResult { Success = false, App = app, Message = "I couldn't turn that into a change. Try naming the setting to change." };
            (app.Game, app.Launcher, app.SystemTroubleshooter, app.CalendarWeather) = (spec as VibeGameSpec ?? app.Game, spec as VibeAppLauncherSpec ?? app.Launcher,
                spec as VibeSystemTroubleshooterSpec ?? app.SystemTroubleshooter, spec as VibeCalendarWeatherSpec ?? app.CalendarWeather);
            return new VibeBuildResult { Success = true, App = await engine.SaveAppAsync(app, ct).ConfigureAwait(false), Message = string.Join(", ", changes) + "." };
        }

        // Applying a field change always writes the reconciled form layout, so the comparison starts from it too.
        foreach (var entity in app.Entities) entity.FormLayout = VibeFormLayout.Reconcile(entity.FormLayout, entity);
        // Snapshot of the whole definition before any change. Comparing it afterwards shows
        // whether anything took effect, which the notes alone do not tell.
        var before = JsonSerializer.Serialize(app, VibeDefinitionJsonContext.Default.VibeAppDefinition);
        // Changes are applied in the order given, so a later change sees fields an earlier one
        // added or renamed; each change yields one note.
        var notes = (edit?.Changes ?? []).Where(c => c is not null).Select(c => Apply(app, c, changeRequest.Trim())).ToList();
        // No difference from the snapshot means nothing applied. The notes then explain why, or a
        // generic hint is given when the answer held no changes.
        if (JsonSerializer.Serialize(app, VibeDefinitionJsonContext.Default.VibeAppDefinition) == before)
        {
            return new VibeBuildResult
            {
                Success = false,
                App = app,
                Message = notes.Count == 0 ? "I couldn't turn that into a change. Try naming the field or entity to change." : string.Join(" ", notes),
            };
        }

        // Only a changed app is saved, and the notes become the reply.
        var saved = await engine.SaveAppAsync(app, ct).ConfigureAwait(false);
        return new VibeBuildResult { Success = true, App = saved, Message = string.Join(" ", notes) };
    }

    // ── Creation: blueprint → definition ─────────────────────────────────────

    /// <summary>
    /// The app a blueprint describes, or why it is refused: it needs at least one entity with at least one labelled field.
    /// Unknown field types become text, references to unknown entities become text (keeping the name as ExternalEntityKey,
    /// which <see cref="Sharing.VibeCrmIntegrationPlanner"/> binds to a CRM record kind of that key), a workflow without states is dropped.
    /// </summary>
    internal static (VibeAppDefinition? App, string? Problem) ToDefinition(VibeAppBlueprint? blueprint)
    {
        // Entities without a name or without any labelled field are dropped first, so a list with
        // no usable entity is refused here.
        if (blueprint is null) return (null, "no answer");
        var entities = (blueprint.Entities ?? [])
            .Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Name) && (e.Fields ?? []).Any(f => f is not null && !string.IsNullOrWhiteSpace(f.Label)))
            .ToList();
        if (entities.Count == 0) return (null, "no entity with named fields");

        // Names are trimmed and capitalized; a missing plural is the name plus "s", e.g. "task"
        // gives "Tasks".
        var schemas = entities.Select(e => new VibeAppSchema
        {
            EntityName = Capitalize(e.Name!),
            EntityNamePlural = Capitalize(string.IsNullOrWhiteSpace(e.Plural) ? e.Name!.Trim() + "s" : e.Plural),
        }).ToList();
        // Ids are assigned only when there are several entities. Each comes from the plural, and a
        // repeat gets a numbered suffix: a second entity with the same stem gets stem_2, a third
        // stem_3.
        if (schemas.Count > 1)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var schema in schemas)
            {
                var stem = VibeService.Identifier(schema.EntityNamePlural, "entity");
                var id = stem;
                for (var n = 2; !ids.Add(id); n++) id = stem + "_" + n;
                schema.EntityId = id;
            }
        }

        // Fields are built only after every schema exists, so a reference can point at an entity
        // later in the list.
        for (var i = 0; i < entities.Count; i++)
        {
            var schema = schemas[i];
            foreach (var f in entities[i].Fields.Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Label)))
            {
                // A missing or unknown type word becomes Text.
                var field = new VibeField { Label = f.Label!.Trim(), Type = ParseFieldType(f.Type) ?? VibeFieldType.Text, Required = f.Required };
                // A blueprint cannot create a computed field; it becomes text.
                if (field.Type == VibeFieldType.Computed) field.Type = VibeFieldType.Text;
                if (field.Type == VibeFieldType.Reference)
                {
                    var target = FindEntity(schemas, f.References);
                    // A reference to an unknown entity becomes text and keeps the trimmed name as
                    // ExternalEntityKey. A reference to its own entity becomes text with no key.
                    // In a one-entity app every reference ends up as one of these two.
                    if (target is null || target == schema) (field.Type, field.ExternalEntityKey) = (VibeFieldType.Text, target is null ? f.References?.Trim() : null);
                    else field.ReferenceEntityId = target.EntityId;
                }
                if (field.Type is VibeFieldType.Select or VibeFieldType.MultiSelect)
                {
                    // Options are normalized, and EnsureDefaults is applied to the field whether
                    // or not the blueprint gave any.
                    VibeDropdownOptions.Apply(field, VibeDropdownOptions.Normalize(f.Options ?? []));
                    VibeDropdownOptions.EnsureDefaults(field);
                }
                schema.Fields.Add(field);
            }
            // Field names are assigned here, before the workflow resolves guard fields by name or
            // label and before the views group by name.
            VibeIdentifiers.NormalizeFieldNames(schema.Fields);
            ApplyWorkflow(schema, entities[i]);
            // The first text field becomes the title, or else the first field. Fields cannot be
            // empty here, since the entity passed the labelled-field filter.
            var title = schema.Fields.FirstOrDefault(f => f.Type == VibeFieldType.Text) ?? schema.Fields[0];
            title.IsTitle = true;
            // Views are built after the workflow, so the board view groups by the workflow field.
            schema.Views = DefaultViews(schema);
        }

        // The first entity becomes the main schema and the rest become secondary. A missing app
        // name falls back to the first entity's plural, and a missing icon to a fixed emoji.
        var app = new VibeAppDefinition
        {
            Name = string.IsNullOrWhiteSpace(blueprint.Name) ? schemas[0].EntityNamePlural : blueprint.Name.Trim(),
            Description = blueprint.Description?.Trim() ?? string.Empty,
            Icon = string.IsNullOrWhiteSpace(blueprint.Icon) ? "✨" : blueprint.Icon.Trim(),
            AccentColor = "#8b5cf6",
            Schema = schemas[0],
            SecondaryEntities = schemas.Skip(1).ToList(),
            AllowedWebDomains = [],
        };
        // Agents need both a name and an instruction; any others are dropped.
        foreach (var agent in (blueprint.Agents ?? []).Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Name) && !string.IsNullOrWhiteSpace(a.Instruction)))
            app.Agents.Add(NewAgent(agent.Name!, agent.Instruction!, agent.TimesOfDay, agent.WeekdaysOnly));
        // Applied last, so a built-in kind is set on an app whose entities are already in place.
        ApplyKind(app, blueprint);
        return (app, null);
    }

    /// <summary>Makes <paramref name="app"/> the first built-in kind the blueprint gives settings for, with those settings as its spec.</summary>
    internal static void ApplyKind(VibeAppDefinition app, VibeAppBlueprint blueprint)
    {
        // Only the first of game, launcher, troubleshooter and calendar weather, in that order, is
        // used; a blueprint naming two becomes the first kind. The calendar weather part is
        // already a spec and is taken as it is, while the others are converted through Spec.
        if (blueprint.Game is { } game) (app.Kind, app.Game) = (VibeAppKind.ArcadeGame, Spec<VibeGameSpec>(game));
        else if (blueprint.Launcher is { } launcher) (app.Kind, app.Launcher) = (VibeAppKind.AppLauncher, Spec<VibeAppLauncherSpec>(launcher));
        else if (blueprint.SystemTroubleshooter is { } troubleshooter) (app.Kind, app.SystemTroubleshooter) = (VibeAppKind.SystemTroubleshooter, Spec<VibeSystemTroubleshooterSpec>(troubleshooter));
        else if (blueprint.CalendarWeather is { } weather) (app.Kind, app.CalendarWeather) = (VibeAppKind.CalendarWeather, weather);
    }

    /// <summary>The spec a blueprint of the same property names describes.</summary>
    private static T? Spec<T>(object blueprint) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(blueprint, VibeAssistantCalls.Json), VibeAssistantCalls.Json);

    /// <summary>
    /// Puts the blueprint's workflow on the select field it names (added as “Status” when the entity has none): the states
    /// become the field's options, the initial state its default, and the guards' fields are resolved to field names.
    /// </summary>
    private static void ApplyWorkflow(VibeAppSchema schema, VibeEntityBlueprint entity)
    {
        // States need a name. With none, the workflow is left out and no Status field is added.
        var states = (entity.Workflow?.States ?? []).Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Name)).ToList();
        if (states.Count == 0) return;
        // The named field is used only if it is a select. Otherwise a new select field labelled
        // Status is added, and names are normalized again so it gets a name.
        var field = FindField(schema, entity.WorkflowField);
        if (field is null || field.Type != VibeFieldType.Select)
        {
            field = new VibeField { Label = "Status", Type = VibeFieldType.Select };
            schema.Fields.Add(field);
            VibeIdentifiers.NormalizeFieldNames(schema.Fields);
        }

        // State names are compared ignoring case. Next states and guard targets that name no state
        // are dropped, a guard with an unknown From keeps no From, and required fields that cannot
        // be found are left out.
        var names = states.Select(s => s.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        field.Workflow = new VibeWorkflowSpec
        {
            States = states.Select(s => new VibeWorkflowState
            {
                Name = s.Name.Trim(),
                IsInitial = s.IsInitial,
                IsApproved = s.IsApproved,
                Next = (s.Next ?? []).Where(n => !string.IsNullOrWhiteSpace(n) && names.Contains(n.Trim())).Select(n => n.Trim()).ToList(),
            }).ToList(),
            Guards = (entity.Workflow!.Guards ?? [])
                .Where(g => g is not null && !string.IsNullOrWhiteSpace(g.To) && names.Contains(g.To.Trim()))
                .Select(g => new VibeWorkflowGuard
                {
                    From = string.IsNullOrWhiteSpace(g.From) || !names.Contains(g.From.Trim()) ? null : g.From.Trim(),
                    To = g.To.Trim(),
                    RequireFields = (g.RequireFields ?? []).Select(r => FindField(schema, r)?.Name).OfType<string>().ToList(),
                    Message = g.Message,
                })
                .ToList(),
        };
        // The field's options become the state names in order, and its default value becomes the
        // workflow's InitialState.
        VibeDropdownOptions.Apply(field, field.Workflow.States.Select(s => s.Name).ToList());
        field.DefaultValue = field.Workflow.InitialState;
    }

    private static List<VibeView> DefaultViews(VibeAppSchema schema)
    {
        // Every entity gets a default table view named from its plural, e.g. "All tasks". A board
        // view is added for the workflow field, or else for the first select field, e.g. "By
        // status".
        var views = new List<VibeView> { new() { Name = "All " + schema.EntityNamePlural.ToLowerInvariant(), Kind = VibeViewKind.Table, Style = "list", IsDefault = true } };
        var board = schema.Fields.FirstOrDefault(f => f.IsWorkflow) ?? schema.Fields.FirstOrDefault(f => f.Type == VibeFieldType.Select);
        if (board is not null)
            views.Add(new VibeView { Name = "By " + board.Label.ToLowerInvariant(), Kind = VibeViewKind.Board, Style = "board", GroupByField = board.Name, Order = 1 });
        return views;
    }

    // ── Editing: one change at a time ────────────────────────────────────────

    /// <summary>Applies one change to <paramref name="app"/> and says, in one sentence, what it did or why it could not.</summary>
    private static string Apply(VibeAppDefinition app, VibeAppEditChange change, string request)
    {
        // Normalized so "Add Field" and "add_field" match: trimmed, lower-cased, spaces replaced
        // with underscores.
        var action = (change.Action ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
        var field = change.Field?.Trim() ?? string.Empty;
        switch (action)
        {
            // App-level actions come first and need a non-empty field. With an empty field they
            // fall through to the entity handling, which has no form operation for them and
            // replies that the action could not be applied, or that the named entity does not
            // exist.
            case "rename_app" when field.Length > 0:
                app.Name = field;
                return $"Renamed the app to {field}.";
            case "add_entity" when field.Length > 0:
                // A new entity starts with one required Name text field as its title, plus default
                // views, and is added as a secondary entity.
                var entity = new VibeAppSchema
                {
                    EntityName = Capitalize(field),
                    EntityNamePlural = Capitalize(field) + "s",
                    Fields = [new VibeField { Name = "name", Label = "Name", Type = VibeFieldType.Text, Required = true, IsTitle = true }],
                };
                entity.Views = DefaultViews(entity);
                app.SecondaryEntities.Add(entity);
                return $"Added {entity.EntityNamePlural}.";
            case "add_agent" when field.Length > 0:
                // Without a value, the whole change request becomes the agent's instruction. The
                // options are read as its run times, and it is never weekdays-only.
                app.Agents.Add(NewAgent(field, string.IsNullOrWhiteSpace(change.Value) ? request : change.Value, change.Options, false));
                return $"Added the agent {field}.";
        }

        // A blank entity means the main schema; otherwise the entity is looked up by singular,
        // plural or id.
        var schema = string.IsNullOrWhiteSpace(change.Entity) ? app.Schema : FindEntity(app.Entities, change.Entity);
        if (schema is null) return $"There is no “{change.Entity}” in this app.";
        // With states Open and Done and options Open, Blocked, Done: Open and Done keep their
        // settings, Blocked becomes a new state, and any state not among the options is removed.
        if (action == "set_options")
        {
            var target = FindField(schema, field);
            // Only select and multi-select fields take options. An option list that normalizes to
            // nothing changes no field.
            if (target is null || target.Type is not (VibeFieldType.Select or VibeFieldType.MultiSelect)) return $"There is no choice field called “{field}”.";
            var options = VibeDropdownOptions.Normalize(change.Options ?? []);
            if (options.Count == 0) return $"No choices were given for {target.Label}.";
            VibeDropdownOptions.Apply(target, options);
            if (target.Workflow is { } workflow)
            {
                var kept = workflow.States.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
                workflow.States = options.Select(o => kept.TryGetValue(o, out var s) ? s : new VibeWorkflowState { Name = o }).ToList();
            }
            return $"{target.Label} now offers {string.Join(", ", options)}.";
        }

        // The remaining actions map to form operations; an unknown action gives null and is
        // refused below.
        VibeFormOpKind? kind = action switch
        {
            "add_field" => VibeFormOpKind.AddField,
            "remove_field" => VibeFormOpKind.RemoveField,
            "rename_field" => VibeFormOpKind.Rename,
            "set_type" => VibeFormOpKind.SetType,
            "set_required" => VibeFormOpKind.SetRequired,
            "move_field" => VibeFormOpKind.Move,
            "set_width" => VibeFormOpKind.SetWidth,
            _ => null,
        };
        // An action that is neither app-level nor a form operation, or a field change without a
        // field, is refused without touching the schema.
        if (kind is null || field.Length == 0) return $"I couldn't apply “{change.Action}”.";
        // For add_field and set_type the value is parsed to an enum name, e.g. "long text" to
        // LongText; a word that names no type is passed on as null.
        var value = kind is VibeFormOpKind.AddField or VibeFormOpKind.SetType ? ParseFieldType(change.Value)?.ToString() : change.Value;
        // The form command applier makes the change on the schema; its sentences are joined into
        // this change's note.
        return string.Join(" ", VibeFormCommandApplier.Apply(schema, [new VibeFormOp(kind.Value, field, value)]));
    }

    /// <summary>The settings of an app of a built-in kind (the spec's defaults when it has none yet); null for a record app.</summary>
    private static object? Settings(VibeAppDefinition app) => app.Kind switch
    {
        VibeAppKind.ArcadeGame => app.Game ?? new VibeGameSpec(),
        VibeAppKind.AppLauncher => app.Launcher ?? new VibeAppLauncherSpec(),
        VibeAppKind.SystemTroubleshooter => app.SystemTroubleshooter ?? new VibeSystemTroubleshooterSpec(),
        VibeAppKind.CalendarWeather => app.CalendarWeather ?? new VibeCalendarWeatherSpec(),
        _ => null,
    };

    /// <summary>A JSON Schema of the properties of <paramref name="settings"/>, none required, so an answer gives only those it changes.</summary>
    private static string SettingsSchema(object settings) => new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(VibeAssistantCalls.Json.GetTypeInfo(settings.GetType()).Properties.Select(p => KeyValuePair.Create(p.Name, (JsonNode?)(
            p.PropertyType == typeof(int) ? new JsonObject { ["type"] = "integer" }
            : p.PropertyType == typeof(double) ? new JsonObject { ["type"] = "number" }
            : p.PropertyType == typeof(bool) ? new JsonObject { ["type"] = "boolean" }
            : p.PropertyType == typeof(List<string>) ? new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" } }
            : new JsonObject { ["type"] = "string" })))),
    }.ToJsonString();

    /// <summary>
    /// <paramref name="settings"/> with the properties <paramref name="answer"/> gives over them, and what changed, as
    /// “Days: 14 → 3”. Throws <see cref="JsonException"/> when a value does not fit its property.
    /// </summary>
    private static (object Spec, List<string> Changes) Merge(object settings, JsonObject? answer)
    {
        // The current settings as JSON, kept unchanged for comparison; merged is the copy that
        // takes the answer's values.
        var current = JsonSerializer.SerializeToNode(settings, VibeAssistantCalls.Json)!.AsObject();
        var merged = (JsonObject)current.DeepClone();
        // Only keys the settings already have are taken; other keys in the answer are ignored.
        foreach (var (name, value) in answer ?? [])
            if (merged.ContainsKey(name)) merged[name] = value?.DeepClone();
        // Deserializing to the spec's own type is where a value of the wrong kind throws.
        var spec = merged.Deserialize(settings.GetType(), VibeAssistantCalls.Json)!;
        // The merged spec is serialized again and compared with the current settings property by
        // property, so a value repeated unchanged is not reported. A camel-case key is split into
        // words: enemySpeed gives "Enemy speed: 2 → 3".
        var changes = JsonSerializer.SerializeToNode(spec, VibeAssistantCalls.Json)!.AsObject()
            .Where(p => !JsonNode.DeepEquals(p.Value, current[p.Key]))
            .Select(p => $"{Capitalize(string.Concat(p.Key.Select(c => char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString())))}: {Shown(current[p.Key])} → {Shown(p.Value)}")
            .ToList();
        return (spec, changes);
    }

    /// <summary>
    /// How values appear in change notes: null as none, an array as its row count, a boolean as on
    /// or off, empty text as none.
    /// </summary>
    private static string Shown(JsonNode? value) => value switch
    {
        null => "none",
        JsonArray rows => $"{rows.Count} rows",
        _ when value.GetValueKind() is JsonValueKind.True or JsonValueKind.False => (bool)value ? "on" : "off",
        _ => value.ToString() is { Length: > 0 } text ? text : "none",
    };

    // ── Shared ───────────────────────────────────────────────────────────────

    private static VibeAgent NewAgent(string name, string instruction, IEnumerable<string>? times, bool weekdaysOnly)
    {
        // Each time is parsed and kept only if it falls within one day, written as HH:mm. "9:30"
        // gives "09:30", while "7" parses as seven days and is dropped. Repeats are removed.
        var schedule = (times ?? []).Select(t => TimeSpan.TryParse(t?.Trim(), out var at) && at >= TimeSpan.Zero && at < TimeSpan.FromDays(1) ? $"{at.Hours:D2}:{at.Minutes:D2}" : null)
            .OfType<string>().Distinct().ToList();
        // An agent with at least one valid time is scheduled; otherwise it is manual with no
        // schedule.
        return new VibeAgent
        {
            Name = name.Trim(),
            Instruction = instruction.Trim(),
            LoopType = schedule.Count > 0 ? VibeAgentLoopType.Scheduled : VibeAgentLoopType.Manual,
            Schedule = schedule.Count > 0 ? new VibeAgentSchedule { TimesOfDay = schedule, WeekdaysOnly = weekdaysOnly } : null,
        };
    }

    /// <summary>The app as the model is shown it: entities, fields, workflow states and agents.</summary>
    internal static object Outline(VibeAppDefinition app) => new
    {
        name = app.Name,
        description = app.Description,
        entities = app.Entities.Select(e => new
        {
            name = e.EntityName,
            plural = e.EntityNamePlural,
            fields = e.Fields.Select(f => new
            {
                name = f.Name,
                label = f.Label,
                type = f.Type.ToString(),
                required = f.Required,
                options = f.Options.Count > 0 ? f.Options : null,
                workflow = f.Workflow?.States.Select(s => s.Name).ToList(),
            }),
        }),
        agents = app.Agents.Select(a => new { name = a.Name, instruction = a.Instruction }),
    };

    /// <summary>A type word such as <c>long_text</c>, <c>Date time</c> or <c>LongText</c>; null when it names no type.</summary>
    internal static VibeFieldType? ParseFieldType(string? word)
    {
        // Only letters and digits are kept, so "date_time", "Date time" and "DateTime" reduce to
        // one key, matched ignoring case. An all-digit key is refused, since Enum.TryParse would
        // read it as a number.
        var key = new string((word ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return key.Length > 0 && !key.All(char.IsDigit) && Enum.TryParse<VibeFieldType>(key, ignoreCase: true, out var type) ? type : null;
    }

    /// <summary>
    /// Returns the first entity whose singular, plural or non-empty id equals the trimmed name,
    /// ignoring case; a blank name finds nothing.
    /// </summary>
    private static VibeAppSchema? FindEntity(IEnumerable<VibeAppSchema> schemas, string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : schemas.FirstOrDefault(s => string.Equals(s.EntityName, name.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.EntityNamePlural, name.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(s.EntityId) && string.Equals(s.EntityId, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Looks a field up by name first, then by label ignoring case.
    /// </summary>
    private static VibeField? FindField(VibeAppSchema schema, string? nameOrLabel) =>
        string.IsNullOrWhiteSpace(nameOrLabel)
            ? null
            : schema.Field(nameOrLabel.Trim()) ?? schema.Fields.FirstOrDefault(f => string.Equals(f.Label, nameOrLabel.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Trims the text and upper-cases only the first character: "to do item" gives "To do item".
    /// Empty text stays empty.
    /// </summary>
    private static string Capitalize(string text)
    {
        var trimmed = text.Trim();
        return trimmed.Length == 0 ? trimmed : char.ToUpperInvariant(trimmed[0]) + trimmed[1..];
    }
}
