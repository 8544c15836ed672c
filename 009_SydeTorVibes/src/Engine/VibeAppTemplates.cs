/*
 * Turns a free-text description into an app definition without an assistant. Build scores the
 * built-in kinds and then the record apps by how many of their keywords appear as whole words, and
 * builds the best one. When no keyword matches, Generic builds a one-entity app named after the
 * description with its leading request phrasing removed. The record apps are put together from the
 * small helpers at the end, and every call builds a new definition.
 */
using System.Text.RegularExpressions;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

/// <summary>One built-in app the offline generator can build, recognised by words of a description.</summary>
internal sealed record VibeAppTemplate(string Name, string Pitch, string[] Keywords, Func<VibeAppDefinition> Build);

/// <summary>
/// The offline generator: the built-in kinds and a handful of known record apps, picked by the words of a description, and a
/// generic one-entity schema for anything else. Deterministic, no assistant involved.
/// </summary>
internal static class VibeAppTemplates
{
    /// <summary>
    /// Every group is optional, so the pattern always matches at the start, possibly empty, and
    /// removes only the request phrasing before the subject. Example: "Please build me a simple app
    /// to track my plants" loses "please ", "build me ", "a ", "simple ", "app ", "to ", "track "
    /// and "my ", leaving "plants".
    /// </summary>
    private static readonly Regex Lead = new(
        @"^\s*(?:please\s+)?(?:(?:build|make|create|give)\s+(?:me\s+)?)?(?:(?:an?|my)\s+)?(?:(?:simple|little|small)\s+)?(?:app|tool|tracker)?\s*(?:(?:to|for|that|which)\s+)?(?:(?:track|tracks|tracking|manage|manages|managing|log|logs|keep\s+track\s+of)\s+)?(?:(?:my|our|the)\s+)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Order matters: when two record apps score the same, the earlier one in this list is chosen.
    /// Each Build is a method group, so every pick produces a new definition.
    /// </summary>
    public static IReadOnlyList<VibeAppTemplate> All { get; } =
    [
        new("Task Tracker", "Jot down to-dos, set due dates and get nudged when something is overdue.",
            ["task", "todo", "to-do", "to do", "chore", "errand", "checklist"], Tasks),
        new("Contacts", "Keep names, emails, phone numbers and birthdays in one place.",
            ["contact", "people", "address book", "client", "customer", "crm", "friend"], Contacts),
        new("Inventory", "Count what you have, what it's worth and what is running low.",
            ["inventory", "stock", "product", "warehouse", "supplies", "equipment"], Inventory),
        new("Expense Tracker", "Log spending by category and see where the money goes.",
            ["expense", "spending", "spend", "budget", "receipt", "money", "cost"], Expenses),
        new("Reading List", "Books to read, books you're reading and what you thought of them.",
            ["book", "reading", "novel", "author"], Reading),
        new("Project Planner", "Projects with their tasks, so finishing one shows up on the other.",
            ["project", "milestone", "planner"], Projects),
    ];

    /// <summary>The built-in kinds, each from its blueprint's defaults; on a tie with a record app the kind wins.</summary>
    private static IReadOnlyList<VibeAppTemplate> Kinds { get; } =
    [
        new("Arcade Game", "A maze chase with pellets, power-ups, enemies, score and lives.", ["game", "arcade", "maze"],
            () => Host("🕹️", "#22d3ee", new() { Game = new() })),
        new("App Launcher", "Browse, search and launch the installed apps.", ["launcher", "installed app"],
            () => Host("🚀", "#6366f1", new() { Launcher = new() })),
        new("System Troubleshooter", "Ask what is wrong with the computer and get its diagnostics and fixes.", ["troubleshooter", "troubleshooting"],
            () => Host("🩺", "#10b981", new() { SystemTroubleshooter = new() })),
        new("Calendar Weather", "The forecast at the places of the calendar's events.", ["weather", "forecast"],
            () => Host("⛅", "#0ea5e9", new() { CalendarWeather = new() })),
    ];

    /// <summary>The app of the template whose keywords (whole words, plurals too) the description names most, or a generic app when none does.</summary>
    public static (VibeAppDefinition App, VibeAppTemplate? Template) Build(string description)
    {
        // All keywords are lower case, so lowering the description makes the match
        // case-insensitive.
        var text = description.ToLowerInvariant();
        var best = Kinds.Concat(All)
            .Select(t => (Template: t, Score: t.Keywords.Count(k => Regex.IsMatch(text, @"\b" + Regex.Escape(k) + @"(?:s|es)?\b", RegexOptions.CultureInvariant))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Template)
            .FirstOrDefault();
        // The template is null only for the generic app, which tells the caller no template
        // matched.
        return best is null ? (Generic(description), null) : (best.Build(), best);
    }

    /// <summary>
    /// Builds a fallback app with one "Item" entity whose name comes from the description.
    /// </summary>
    private static VibeAppDefinition Generic(string description)
    {
        // Only trailing ".", "!" and "?" are removed; punctuation inside the name stays.
        var name = Lead.Replace(description.Trim(), string.Empty).Trim().TrimEnd('.', '!', '?');
        // Names longer than 40 characters are cut, at a word boundary when one exists.
        if (name.Length > 40)
        {
            // LastIndexOf searches backwards from index 40. Example: a 55-character name with its
            // last space before that point at index 33 becomes its first 33 characters. With no
            // space, or only one at index 0, it is cut to 40 characters.
            var cut = name.LastIndexOf(' ', 40);
            name = name[..(cut > 0 ? cut : 40)];
        }
        // An empty name, for example when the whole description was request phrasing, becomes "My
        // App"; otherwise only the first letter is capitalised.
        name = name.Length == 0 ? "My App" : char.ToUpperInvariant(name[0]) + name[1..];
        // The description is kept in full, even when the name was shortened.
        return App(name, description.Trim(), "✨", "#8b5cf6", Entity("Item", "Items",
        [
            Text("name", "Name", required: true, title: true),
            Select("status", "Status", ["New", "In progress", "Done"], "New"),
            Field("date", "Date", VibeFieldType.Date),
            Field("notes", "Notes", VibeFieldType.LongText),
        ], TableView("All items"), BoardView("By status", "status")));
    }

    /// <summary>
    /// The first view, sorted by due date, becomes the default because Entity marks index 0.
    /// </summary>
    private static VibeAppDefinition Tasks() =>
        App("Task Tracker", "To-dos with due dates and a nudge when something is overdue.", "📝", "#6366f1", Entity("Task", "Tasks",
        [
            Text("title", "Title", required: true, title: true),
            Select("status", "Status", ["To do", "In progress", "Done"], "To do"),
            Select("priority", "Priority", ["Low", "Medium", "High"], "Medium"),
            Field("due_date", "Due date", VibeFieldType.Date),
            Field("notes", "Notes", VibeFieldType.LongText),
        ], TableView("All tasks", sort: "due_date"), BoardView("Board", "status"), ReportView("By status", "status")),
        automations:
        [
            new VibeAutomationRule
            {
                // The rule fires on a schedule, not on edits, and its conditions pick tasks whose
                // due_date is before "@today" and whose status is not "Done".
                Name = "Overdue task",
                Trigger = VibeAutomationTrigger.Schedule,
                Conditions =
                [
                    new VibeViewFilter { Field = "due_date", Op = VibeFilterOp.LessThan, Value = "@today" },
                    new VibeViewFilter { Field = "status", Op = VibeFilterOp.NotEquals, Value = "Done" },
                ],
                Actions = [new VibeAutomationAction { Kind = VibeAutomationActionKind.Notify, Message = "This task is overdue." }],
            },
        ]);

    /// <summary>
    /// Wrapping the email field in Unique marks it unique before it is added to the list.
    /// </summary>
    private static VibeAppDefinition Contacts() =>
        App("Contacts", "Names, emails, phone numbers and birthdays in one place.", "👥", "#0ea5e9", Entity("Contact", "Contacts",
        [
            Text("name", "Name", required: true, title: true),
            Unique(Field("email", "Email", VibeFieldType.Email)),
            Field("phone", "Phone", VibeFieldType.Phone),
            Text("company", "Company"),
            Field("birthday", "Birthday", VibeFieldType.Date),
            Field("notes", "Notes", VibeFieldType.LongText),
        ], TableView("Everyone", sort: "name"), ReportView("By company", "company")));

    /// <summary>
    /// The SKU is numbered automatically with a "SKU-" prefix. The value field is computed as
    /// quantity times unit_price, and the report sums it per category.
    /// </summary>
    private static VibeAppDefinition Inventory() =>
        App("Inventory", "What you have, what it's worth and what is running low.", "📦", "#f59e0b", Entity("Item", "Items",
        [
            Text("item", "Item", required: true, title: true),
            new VibeField { Name = "sku", Label = "SKU", Type = VibeFieldType.AutoNumber, AutoNumberPrefix = "SKU-" },
            Select("category", "Category", ["Supplies", "Equipment", "Other"], "Other"),
            new VibeField { Name = "quantity", Label = "Quantity", Type = VibeFieldType.Integer, Min = 0, DefaultValue = "0" },
            Field("unit_price", "Unit price", VibeFieldType.Currency),
            new VibeField { Name = "value", Label = "Value", Type = VibeFieldType.Computed, Compute = new VibeComputeSpec { Kind = VibeComputeKind.Formula, Expression = "quantity * unit_price" } },
            Text("location", "Location"),
        ], TableView("All items", sort: "item"), ReportView("Value by category", "category", "sum", "value")),
        automations:
        [
            new VibeAutomationRule
            {
                // This rule fires on record changes when quantity falls below 5. Quantity defaults
                // to "0" with a minimum of 0, so a new item meets the condition at once.
                Name = "Running low",
                Trigger = VibeAutomationTrigger.RecordChange,
                Conditions = [new VibeViewFilter { Field = "quantity", Op = VibeFilterOp.LessThan, Value = "5" }],
                Actions = [new VibeAutomationAction { Kind = VibeAutomationActionKind.Notify, Message = "Fewer than 5 left." }],
            },
        ]);

    private static VibeAppDefinition Expenses() =>
        App("Expense Tracker", "Spending by category, so you can see where the money goes.", "💸", "#10b981", Entity("Expense", "Expenses",
        [
            Text("description", "Description", required: true, title: true),
            new VibeField { Name = "amount", Label = "Amount", Type = VibeFieldType.Currency, Required = true, Min = 0 },
            Select("category", "Category", ["Food", "Travel", "Housing", "Utilities", "Other"], "Other"),
            new VibeField { Name = "date", Label = "Date", Type = VibeFieldType.Date, DefaultValue = "@today" },
            Field("reimbursed", "Reimbursed", VibeFieldType.Boolean),
            Field("notes", "Notes", VibeFieldType.LongText),
        ], TableView("All expenses", sort: "date", descending: true), ReportView("Spending by category", "category", "sum", "amount")));

    /// <summary>
    /// Board and report both group on status, so the three options act as the shelves.
    /// </summary>
    private static VibeAppDefinition Reading() =>
        App("Reading List", "Books to read, being read and finished.", "📚", "#ec4899", Entity("Book", "Books",
        [
            Text("title", "Title", required: true, title: true),
            Text("author", "Author"),
            Select("status", "Status", ["Want to read", "Reading", "Finished"], "Want to read"),
            Field("rating", "Rating", VibeFieldType.Rating),
            Field("finished_on", "Finished on", VibeFieldType.Date),
            Field("notes", "Notes", VibeFieldType.LongText),
        ], TableView("All books", sort: "title"), BoardView("Shelf", "status"), ReportView("By status", "status")));

    /// <summary>
    /// Builds two linked entities. Ids must agree across them: the rollup names "tasks" and its
    /// "project" field, and the reference names "projects".
    /// </summary>
    private static VibeAppDefinition Projects()
    {
        // task_count counts Task records whose "project" field matches the project, so it depends
        // on the ids set below.
        var app = App("Project Planner", "Projects and the tasks that finish them.", "🗂", "#14b8a6", Entity("Project", "Projects",
        [
            Text("name", "Name", required: true, title: true),
            Select("status", "Status", ["Planning", "Active", "Done"], "Planning"),
            Field("deadline", "Deadline", VibeFieldType.Date),
            new VibeField
            {
                Name = "task_count", Label = "Tasks", Type = VibeFieldType.Computed,
                Compute = new VibeComputeSpec { Kind = VibeComputeKind.Rollup, RollupEntityId = "tasks", RollupMatchField = "project", RollupAggregate = VibeAggregate.Count },
            },
        ], TableView("All projects", sort: "deadline"), BoardView("Board", "status")));
        // Entity sets no id, so the ids the rollup and reference use are assigned here after
        // construction.
        app.Schema.EntityId = "projects";
        // Deleting a project also deletes its tasks through the Cascade policy on the reference.
        var tasks = Entity("Task", "Tasks",
        [
            Text("title", "Title", required: true, title: true),
            new VibeField { Name = "project", Label = "Project", Type = VibeFieldType.Reference, ReferenceEntityId = "projects", OnDelete = VibeDeletePolicy.Cascade },
            Field("done", "Done", VibeFieldType.Boolean),
            Field("due", "Due", VibeFieldType.Date),
        ], TableView("All tasks", sort: "due"));
        tasks.EntityId = "tasks";
        // The task entity goes in as a secondary entity next to the primary Project schema.
        app.SecondaryEntities.Add(tasks);
        return app;
    }

    // ── Building blocks ──────────────────────────────────────────────────────

    /// <summary>An app of the built-in kind <paramref name="kind"/> gives settings for, named and described by them.</summary>
    private static VibeAppDefinition Host(string icon, string accent, VibeAppBlueprint kind)
    {
        // Name and description start empty and are filled in from the kind's settings once
        // ApplyKind has run.
        var app = App(string.Empty, string.Empty, icon, accent, new VibeAppSchema());
        // The chain below checks Game, Launcher and SystemTroubleshooter in turn. Any other case
        // takes the title and description from CalendarWeather, which must therefore be set.
        VibeAssistantAppBuilder.ApplyKind(app, kind);
        (app.Name, app.Description) = app.Game is { } game ? (game.Title, game.Theme)
            : app.Launcher is { } launcher ? (launcher.Title, launcher.Description)
            : app.SystemTroubleshooter is { } troubleshooter ? (troubleshooter.Title, troubleshooter.Description)
            : (app.CalendarWeather!.Title, app.CalendarWeather.Description);
        return app;
    }

    /// <summary>
    /// Sets the schema's Automations in place, an empty list when none are given, and wraps it in a
    /// definition that allows no web domains.
    /// </summary>
    private static VibeAppDefinition App(string name, string description, string icon, string accent, VibeAppSchema schema,
        List<VibeAutomationRule>? automations = null)
    {
        schema.Automations = automations ?? [];
        return new VibeAppDefinition
        {
            Name = name,
            Description = description,
            Icon = icon,
            AccentColor = accent,
            Schema = schema,
            AllowedWebDomains = [],
        };
    }

    /// <summary>
    /// Views are copied with "with" and numbered by position; only the first is the default.
    /// Example: Tasks passes table, board and report views, which get Order 0 (default), 1 and 2.
    /// </summary>
    private static VibeAppSchema Entity(string name, string plural, List<VibeField> fields, params VibeView[] views) =>
        new()
        {
            EntityName = name,
            EntityNamePlural = plural,
            Fields = fields,
            Views = views.Select((v, i) => v with { Order = i, IsDefault = i == 0 }).ToList(),
        };

    private static VibeField Field(string name, string label, VibeFieldType type) => new() { Name = name, Label = label, Type = type };

    private static VibeField Text(string name, string label, bool required = false, bool title = false) =>
        new() { Name = name, Label = label, Type = VibeFieldType.Text, Required = required, IsTitle = title };

    private static VibeField Select(string name, string label, List<string> options, string? defaultValue) =>
        new() { Name = name, Label = label, Type = VibeFieldType.Select, Options = options, DefaultValue = defaultValue };

    /// <summary>
    /// Sets the flag on the same instance and returns it, so it can wrap a Field call inline.
    /// </summary>
    private static VibeField Unique(VibeField field)
    {
        field.Unique = true;
        return field;
    }

    /// <summary>
    /// Sorting is optional; with no sort field, SortDescending has nothing to apply to.
    /// </summary>
    private static VibeView TableView(string name, string? sort = null, bool descending = false) =>
        new() { Name = name, Kind = VibeViewKind.Table, Style = "list", SortField = sort, SortDescending = descending };

    private static VibeView BoardView(string name, string groupBy) =>
        new() { Name = name, Kind = VibeViewKind.Board, Style = "board", GroupByField = groupBy };

    /// <summary>
    /// A Query is built only when an aggregate is given, as the pair [aggregate, valueField], so
    /// callers passing an aggregate must also name a field. Example: "sum" and "value" give
    /// Aggregate ["sum", "value"]; the by-status reports get no Query.
    /// </summary>
    private static VibeView ReportView(string name, string groupBy, string? aggregate = null, string? valueField = null) =>
        new()
        {
            Name = name,
            Kind = VibeViewKind.Report,
            Style = "list",
            GroupByField = groupBy,
            Query = aggregate is null ? null : new VibeViewQuery { Aggregate = [aggregate, valueField!] },
        };
}
