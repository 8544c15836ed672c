/*
 * Drives the Vibes engine end to end through IVibeService, resolved from a real service container,
 * so each test sees the wiring the program uses. xUnit makes a new instance of the class per test,
 * so the constructor gives every test its own directory and database file, and Dispose removes
 * them. Most tests first build an app offline from a plain-English description. They then add,
 * edit, query, import, export or delete records through the two helpers, which fail the test with
 * the engine's own message when a step is refused.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Services.Sqlite;
using SydeTor.Vibes;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Packaging;
using SydeTor.Vibes.Samples;

namespace SydeTor.Vibes.Tests;

/// <summary>The Vibes engine as the program registers it (AddVibesEngine), each test on its own temporary database.</summary>
public sealed class VibeEngineTests : IDisposable
{
    /// <summary>
    /// A fresh GUID in the name keeps repeated or parallel runs from sharing a directory; the "n"
    /// format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "vibes-engine-" + Guid.NewGuid().ToString("n"));
    /// <summary>
    /// Kept so Dispose can release the container, and so tests can reach services other than
    /// IVibeService, such as the store.
    /// </summary>
    private readonly ServiceProvider _services;
    private readonly IVibeService _vibes;

    /// <summary>
    /// InitializeAsync must finish before any test calls the service; the constructor blocks on it
    /// because constructors cannot await.
    /// </summary>
    public VibeEngineTests()
    {
        _services = new ServiceCollection()
            .AddVibesEngine(o => o.DatabasePath = Path.Combine(_dir, "vibes.db"))
            .BuildServiceProvider();
        _vibes = _services.GetRequiredService<IVibeService>();
        _vibes.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // The container is disposed before the directory that holds its database file is deleted.
        _services.Dispose();
        // Only IOException is swallowed, so a leftover file does not fail a test that passed; any
        // other exception still propagates.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds an app without a remote model; asserting Success with the returned Message makes a
    /// refused description fail here with the engine's reason, not later on a null App.
    /// </summary>
    private async Task<VibeAppDefinition> BuildAsync(string description)
    {
        var built = await _vibes.CreateAppOfflineAsync(description);
        Assert.True(built.Success, built.Message);
        return built.App!;
    }

    /// <summary>
    /// A null entityId leaves the choice of entity to the engine, which suits single-entity apps.
    /// Values are passed as given, often strings for dates and numbers, so the engine's own parsing
    /// is tested; a repeated field name makes ToDictionary throw.
    /// </summary>
    private async Task<VibeRecord> AddAsync(VibeAppDefinition app, string? entityId = null, params (string Field, object? Value)[] values)
    {
        var record = new VibeRecord { EntityId = entityId, Values = values.ToDictionary(v => v.Field, v => v.Value) };
        var (ok, validation, saved) = await _vibes.CreateRecordAsync(app, record);
        // All validation messages are joined so a failed save shows every reason at once.
        Assert.True(ok, string.Join(" ", validation.Errors.Select(e => e.Message)));
        return saved!;
    }

    [Fact]
    public async Task Offline_app_takes_records_through_create_edit_query_and_delete()
    {
        var app = await BuildAsync("a to-do list for my chores");
        Assert.Equal("Task Tracker", app.Name);
        Assert.Equal(app.Id, (await _vibes.GetAppBySlugAsync(app.Slug))!.Id);

        var task = await AddAsync(app, null, ("title", "Buy milk"), ("due_date", "2030-01-15"));
        // No status was given, so the template default "To do" is expected, and the date string is
        // expected back as a DateTime.
        Assert.Equal("To do", task["status"]);
        Assert.Equal(new DateTime(2030, 1, 15), task["due_date"]);

        // The edit restates title, priority and due date alongside the status change rather than
        // sending only the changed field.
        var edit = new VibeRecord { Id = task.Id, Values = new() { ["title"] = "Buy oat milk", ["status"] = "Done", ["priority"] = "High", ["due_date"] = "2030-01-15" } };
        var (updated, validation) = await _vibes.UpdateRecordAsync(app, edit);
        Assert.True(updated, string.Join(" ", validation.Errors.Select(e => e.Message)));

        // The filter value is lower-case "done" while the stored status is "Done", so the test
        // expects Equals to match regardless of case.
        var done = await _vibes.QueryRecordsAsync(app, new VibeQuery { Filters = [new VibeViewFilter { Field = "status", Op = VibeFilterOp.Equals, Value = "done" }] });
        Assert.Equal("Buy oat milk", Assert.Single(done)["title"]);
        Assert.Equal(1, await _vibes.CountRecordsAsync(app, new VibeQuery { Search = "oat" }));

        // History is expected oldest first: entry 0 is the creation, and the status edit carries
        // the old and new display text.
        var history = await _vibes.GetHistoryAsync(app, task.Id);
        Assert.Equal(VibeHistoryKind.Created, history[0].Kind);
        Assert.Contains(history, h => h.FieldName == "status" && h.OldDisplay == "To do" && h.NewDisplay == "Done");

        var deleted = await _vibes.DeleteRecordAsync(app, task.Id);
        Assert.True(deleted.Ok);
        Assert.Equal(0, await _vibes.CountRecordsAsync(app));
    }

    [Fact]
    public async Task Unrecognised_description_gets_the_generic_app_and_a_blank_one_is_refused()
    {
        // This description matches no template, so the test expects a generic app named from the
        // subject of the sentence with four fixed fields.
        var app = await BuildAsync("Build me an app to track my plant waterings");
        Assert.Equal("Plant waterings", app.Name);
        Assert.Equal(["name", "status", "date", "notes"], app.Schema.Fields.Select(f => f.Name));
        Assert.False((await _vibes.CreateAppOfflineAsync("   ")).Success);
    }

    [Fact]
    public async Task Csv_import_reports_each_row_and_export_gives_the_records_back()
    {
        var app = await BuildAsync("keep my contacts");
        // The header is followed by four data rows. The all-empty row counts as skipped blank, and
        // the row with an email but no name fails validation. The "E-mail" header is expected to
        // map to the email field.
        const string csv = "Name,E-mail,Phone\r\nAda Lovelace,ada@example.com,555-0100\r\n,,\r\nGrace Hopper,grace@example.com,555-0101\r\n,nobody@example.com,\r\n";

        var preview = await _vibes.PreviewCsvImportAsync(app, csv);
        Assert.True(preview.Ok);
        Assert.Equal(4, preview.DataRowCount);
        // Keys are zero-based CSV column indexes; values are the field each column goes to.
        Assert.Equal(new Dictionary<int, string> { [0] = "name", [1] = "email", [2] = "phone" }, preview.SuggestedMap);

        var result = await _vibes.ImportCsvAsync(app, csv);
        Assert.Equal((2, 1, 1), (result.Imported, result.Failed, result.SkippedBlank));
        // Row numbers count data rows from 1, not file lines: Ada 1, blank 2, Grace 3, the
        // nameless row 4.
        Assert.Equal(4, Assert.Single(result.RowErrors).Row);

        // Export uses field labels as headers in schema order, with empty cells for unset fields;
        // three lines are the header plus the two imported records, Ada first by name.
        var exported = await _vibes.ExportCsvAsync(app, new VibeQuery { SortField = "name" });
        var lines = exported.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Name,Email,Phone,Company,Birthday,Notes", lines[0]);
        Assert.Equal("Ada Lovelace,ada@example.com,555-0100,,,", lines[1]);
        Assert.Equal(3, lines.Length);
    }

    [Fact]
    public async Task Report_groups_and_sums_a_view()
    {
        var app = await BuildAsync("track my spending");
        await AddAsync(app, null, ("description", "Lunch"), ("amount", "10"), ("category", "Food"));
        // "food" in lower case is expected to join the "Food" group: 10 + 5.5 = 15.5 over 2
        // records, while Travel has 1 record at 20.
        await AddAsync(app, null, ("description", "Dinner"), ("amount", "5.5"), ("category", "food"));
        await AddAsync(app, null, ("description", "Train"), ("amount", "20"), ("category", "Travel"));
        // Single throws unless the template defines exactly one Report view.
        var view = app.Schema.Views.Single(v => v.Kind == VibeViewKind.Report);

        var report = await _vibes.ComputeReportAsync(app, app.Schema.EntityId, view);

        Assert.Equal((VibeAggregate.Sum, "Category", "Amount", true), (report.Aggregate, report.GroupByLabel, report.ValueLabel, report.ValueIsCurrency));
        // AggregateValue is nullable, so a null is compared as 0.
        Assert.Equal([("Food", 2, 15.5), ("Travel", 1, 20d)], report.Rows.Select(r => (r.GroupLabel, r.Count, r.AggregateValue ?? 0)));
    }

    [Fact]
    public async Task Automation_sweep_fires_once_per_day_and_notifies()
    {
        var app = await BuildAsync("todo list");
        // "@today-3days" is a relative date token resolved on save, so the test does not depend on
        // the calendar. Only this record is both overdue and not done; the Done one and the future
        // one must not match.
        var late = await AddAsync(app, null, ("title", "File taxes"), ("due_date", "@today-3days"));
        await AddAsync(app, null, ("title", "Old and done"), ("due_date", "@today-3days"), ("status", "Done"));
        await AddAsync(app, null, ("title", "Later"), ("due_date", "@today+3days"));

        var first = await _vibes.RunAutomationSweepAsync(app);
        Assert.Equal((1, 1, 1), (first.Fired, first.NotificationsCreated, first.RecordsMatched));

        var unread = await _vibes.ListNotificationsAsync(app, unreadOnly: true);
        var note = Assert.Single(unread);
        Assert.Equal((late.Id, "Overdue task", "This task is overdue."), (note.RecordId, note.Title, note.Body));

        // A second sweep on the same day finds the rule already fired for that record and skips
        // it, so no second notification is created.
        var second = await _vibes.RunAutomationSweepAsync(app);
        Assert.Equal((0, 1), (second.Fired, second.SkippedAlreadyFired));

        // Marking read hides the note from the unread list but keeps it in the full list.
        await _vibes.MarkNotificationsReadAsync(app);
        Assert.Empty(await _vibes.ListNotificationsAsync(app, unreadOnly: true));
        Assert.Single(await _vibes.ListNotificationsAsync(app));
    }

    [Fact]
    public async Task Record_change_automation_runs_when_a_record_is_saved()
    {
        var app = await BuildAsync("inventory of our supplies");
        // The inventory template is expected to carry a rule that runs on save: quantity 2
        // triggers one "Running low" notice, while 40 does not.
        await AddAsync(app, null, ("item", "Paper"), ("quantity", "2"));
        await AddAsync(app, null, ("item", "Pens"), ("quantity", "40"));

        var note = Assert.Single(await _vibes.ListNotificationsAsync(app));
        Assert.Equal("Running low", note.Title);
    }

    [Fact]
    public async Task Package_export_then_import_makes_a_separate_copy_with_records()
    {
        var app = await BuildAsync("warehouse inventory");
        await AddAsync(app, null, ("item", "Chair"), ("quantity", "4"), ("unit_price", "25"));
        await AddAsync(app, null, ("item", "Desk"), ("quantity", "2"), ("unit_price", "100"));

        // The package goes through JSON text, as a file would; newName gives the copy its name and
        // the slug derived from it.
        var json = VibePackager.ToJson(await _vibes.ExportPackageAsync(app.Id));
        var imported = await _vibes.ImportPackageJsonAsync(json, newName: "Office furniture");

        Assert.True(imported.Success, imported.Message);
        var copy = imported.App!;
        Assert.NotEqual(app.Id, copy.Id);
        Assert.Equal(("Office furniture", "office-furniture"), (copy.Name, copy.Slug));
        var records = await _vibes.QueryRecordsAsync(copy, new VibeQuery { SortField = "item" });
        // Records are expected to get sku values in order, SKU-0001 and SKU-0002, and value as
        // quantity times unit price: 4 × 25 = 100 and 2 × 100 = 200.
        Assert.Equal([("Chair", "SKU-0001", 100d), ("Desk", "SKU-0002", 200d)],
            records.Select(r => ((string)r["item"]!, (string)r["sku"]!, (double)r["value"]!)));
        // The original app keeps its own two records after the copy is made.
        Assert.Equal(2, await _vibes.CountRecordsAsync(app));
    }

    [Fact]
    public async Task Broken_package_json_is_refused_with_a_message()
    {
        var result = await _vibes.ImportPackageJsonAsync("{ not json");
        Assert.False(result.Success);
        Assert.Equal("The package isn't valid JSON.", result.Message);
        // Malformed JSON yields a message and leaves no partial app behind.
        Assert.Empty(await _vibes.ListAppsAsync());
    }

    [Fact]
    public async Task Schema_change_migrates_the_data_and_reports_each_step()
    {
        var app = await BuildAsync("to-do");
        var task = await AddAsync(app, null, ("title", "Paint fence"), ("priority", "High"), ("due_date", "2030-05-01"), ("notes", "white"));

        var schema = (await _vibes.GetAppAsync(app.Id))!.Schema;
        // The stored schema is edited in place: notes renamed, priority removed, due_date renamed
        // and made text, and effort added.
        schema.Field("notes")!.Name = "details";
        schema.Fields.Remove(schema.Field("priority")!);
        schema.Field("due_date")!.Type = VibeFieldType.Text;
        schema.Field("due_date")!.Name = "due";
        schema.Fields.Add(new VibeField { Name = "effort", Label = "Effort", Type = VibeFieldType.Integer });

        var (updated, report) = await _vibes.UpdateEntitySchemaAsync(app.Id, schema.EntityId, schema);

        Assert.True(report!.ChangedData);
        // Expected op order: renames first, named by the old field name, then drop, add and
        // retype, named by label.
        Assert.Equal(
            [(VibeMigrationOpKind.RenameField, "due_date"), (VibeMigrationOpKind.RenameField, "notes"), (VibeMigrationOpKind.DropField, "Priority"),
             (VibeMigrationOpKind.AddField, "Effort"), (VibeMigrationOpKind.RetypeField, "Due date")],
            report.Ops.Select(o => (o.Kind, o.Field)));
        Assert.Contains("removed Priority", report.Summary());
        var stored = await _vibes.GetRecordAsync(updated, task.Id);
        // Renamed fields keep their data, the retyped date comes back as the text "2030-05-01",
        // and the new field is null.
        Assert.Equal(("white", "2030-05-01", null), ((string?)stored["details"], (string?)stored["due"], stored["effort"]));
        Assert.False(stored.Values.ContainsKey("priority"));

        // Saving the stored schema unchanged reports no data change.
        var (_, unchanged) = await _vibes.UpdateAppSchemaAsync(app.Id, (await _vibes.GetAppAsync(app.Id))!.Schema);
        Assert.False(unchanged!.ChangedData);
    }

    [Fact]
    public async Task Validation_rejects_a_bad_record_and_stores_nothing()
    {
        var app = await BuildAsync("expenses");
        var (ok, validation, saved) = await _vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["amount"] = "-5", ["category"] = "Gadgets" } });

        Assert.False(ok);
        Assert.Null(saved);
        // Errors are expected in schema field order: the missing description, the negative amount,
        // then a category outside the allowed choices.
        Assert.Equal(["description", "amount", "category"], validation.Errors.Select(e => e.Field));
        Assert.Equal(0, await _vibes.CountRecordsAsync(app));
    }

    [Fact]
    public async Task Unique_field_rejects_a_duplicate_but_lets_the_record_itself_be_saved_again()
    {
        var app = await BuildAsync("contacts");
        var ada = await AddAsync(app, null, ("name", "Ada"), ("email", "ada@example.com"));

        var (ok, validation, _) = await _vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["name"] = "Other Ada", ["email"] = "ADA@example.com" } });
        Assert.False(ok);
        Assert.Equal("email", Assert.Single(validation.Errors).Field);

        var (updated, _) = await _vibes.UpdateRecordAsync(app, new VibeRecord { Id = ada.Id, Values = new() { ["name"] = "Ada L.", ["email"] = "ada@example.com" } });
        Assert.True(updated);
    }

    [Fact]
    public async Task Delete_follows_each_reference_policy()
    {
        var app = await BuildAsync("project planner");
        // entityId picks the entity in this multi-entity app, and each task refers to its project
        // by record Id.
        var project = await AddAsync(app, "projects", ("name", "Garden"));
        await AddAsync(app, "tasks", ("title", "Dig"), ("project", project.Id));
        await AddAsync(app, "tasks", ("title", "Plant"), ("project", project.Id));
        // task_count is a computed value: two linked tasks give 2, returned as a double.
        Assert.Equal(2d, (await _vibes.GetRecordAsync(app, project.Id, entityId: "projects"))["task_count"]);
        Assert.Equal(new Dictionary<string, string> { [project.Id] = "Garden" }, await _vibes.ResolveReferenceTitlesAsync(app, "projects", [project.Id]));

        var impact = await _vibes.GetDeleteImpactAsync(app, project.Id, entityId: "projects");
        var item = Assert.Single(impact.Items);
        // The template's Cascade policy means both tasks would go, so the delete is allowed.
        Assert.Equal((VibeDeletePolicy.Cascade, 2, true), (item.Policy, item.Count, impact.Allowed));

        var restricted = (await _vibes.GetAppAsync(app.Id))!.Entity("tasks");
        // Switching tasks.project to Restrict and deleting through the returned app is expected to
        // block the delete with a message that gives the count.
        restricted.Field("project")!.OnDelete = VibeDeletePolicy.Restrict;
        var (strict, _) = await _vibes.UpdateEntitySchemaAsync(app.Id, "tasks", restricted);
        var blocked = await _vibes.DeleteRecordAsync(strict, project.Id, entityId: "projects");
        Assert.False(blocked.Ok);
        Assert.Contains("2 Tasks still link to it", blocked.Error);

        // Deleting through the app object captured before the policy change follows its Cascade
        // setting: the project plus its two tasks make 3 deleted records.
        var deleted = await _vibes.DeleteRecordAsync(app, project.Id, entityId: "projects");
        Assert.Equal((true, 3), (deleted.Ok, deleted.DeletedRecords));
        Assert.Equal(0, await _vibes.CountRecordsAsync(app, entityId: "tasks"));
    }

    [Fact]
    public async Task Tool_approval_is_saved_and_a_missing_tool_or_stale_write_is_refused()
    {
        var app = await BuildAsync("chores");
        app.Tools.Add(new VibeAgentTool { Name = "price_lookup" });
        app = await _vibes.SaveAppAsync(app);
        // The timestamp after this save is kept; the approval write below moves UpdatedUtc past
        // it.
        var stale = app.UpdatedUtc;

        // Tool names match regardless of case, and an unknown name returns false.
        Assert.True(await _vibes.SetToolApprovalAsync(app.Id, "Price_Lookup", approved: true));
        Assert.False(await _vibes.SetToolApprovalAsync(app.Id, "missing", approved: true));
        var stored = (await _vibes.GetAppAsync(app.Id))!;
        Assert.True(stored.Tools.Single().Approved);

        var store = _services.GetRequiredService<IVibeStore>();
        // Writing with the older timestamp is refused with InvalidOperationException, so a stale
        // copy cannot overwrite a newer one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpdateAppAsync(stored, stale));
    }

    [Fact]
    public async Task Samples_install_as_separate_apps()
    {
        await VibeSampleSeeder.InstallAllAsync(_vibes);
        // Installing the first sample again adds another app rather than replacing one, and every
        // app keeps a distinct slug.
        await VibeSampleSeeder.InstallAsync(_vibes, VibeSampleLibrary.All()[0]);

        var apps = await _vibes.ListAppsAsync();
        Assert.Equal(VibeSampleLibrary.All().Count + 1, apps.Count);
        Assert.Equal(apps.Count, apps.Select(a => a.Slug).Distinct().Count());
    }

    [Fact]
    public async Task Service_bootstrap_adds_web_fetch_once_and_fetches_through_the_web_fetcher()
    {
        // A separate container with its own service-store file in the same temp directory, so
        // Dispose removes that file too.
        await using var services = new ServiceCollection()
            .AddSingleton<IServiceStore>(new SqliteServiceStore(new SqliteServiceStoreOptions { DatabasePath = Path.Combine(_dir, "services.db") }))
            .AddSydeTorServices()
            .BuildServiceProvider();
        using var scope = services.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<IServiceCatalog>();
        var builtin = services.GetRequiredService<BuiltinServiceAdapter>();
        var web = new EchoFetcher();

        // Running EnsureAsync twice must still leave exactly one web-fetch entry in the catalog.
        await VibeServiceBootstrap.EnsureAsync(catalog, builtin, web);
        await VibeServiceBootstrap.EnsureAsync(catalog, builtin, web);

        Assert.Single(await catalog.ListAsync(), s => s.Name == VibeServiceBootstrap.WebFetch);
        var fetched = await catalog.CallAsync(VibeServiceBootstrap.WebFetch, new Dictionary<string, object?> { ["url"] = "https://example.com/rates" });
        Assert.Equal((true, "GET https://example.com/rates"), (fetched.Ok, fetched.Output));
        // A file: URL is refused before it reaches the fetcher, so only the https URL is recorded.
        Assert.False((await catalog.CallAsync(VibeServiceBootstrap.WebFetch, new Dictionary<string, object?> { ["url"] = "file:///etc/hosts" })).Ok);
        Assert.Equal(["https://example.com/rates"], web.Urls);
    }

    [Fact]
    public async Task Inventory_refuses_a_quantity_below_its_min()
    {
        var app = await BuildAsync("an inventory of my supplies");

        // -1 is the only bad value, so exactly one error is expected.
        var (ok, validation, _) = await _vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["item"] = "Tape", ["quantity"] = "-1" } });

        Assert.False(ok);
        Assert.Equal("Quantity must be at least 0.", Assert.Single(validation.Errors).Message);
        Assert.Equal(0, await _vibes.CountRecordsAsync(app));
    }

    [Fact]
    public async Task Rule_between_two_integer_fields_compares_them_as_numbers()
    {
        var built = await BuildAsync("chores");
        var schema = built.Schema;
        schema.Fields.Add(new VibeField { Name = "fewest", Label = "Fewest guests", Type = VibeFieldType.Integer });
        schema.Fields.Add(new VibeField { Name = "most", Label = "Most guests", Type = VibeFieldType.Integer });
        // Most must be greater than or equal to fewest. As numbers, 10 ≥ 9 passes and 9 ≥ 10
        // fails; compared as text, "10" sorts before "9", so both results would flip.
        schema.RecordRules.Add(new VibeRecordRule { Kind = VibeRecordRuleKind.Compare, Field = "most", OtherField = "fewest", Op = VibeFilterOp.GreaterOrEqual });
        var (app, _) = await _vibes.UpdateAppSchemaAsync(built.Id, schema);

        await AddAsync(app, null, ("title", "Party"), ("fewest", "9"), ("most", "10"));
        var (ok, validation, _) = await _vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["title"] = "Dinner", ["fewest"] = "10", ["most"] = "9" } });

        Assert.False(ok);
        Assert.Equal("Most guests must be at least Fewest guests.", Assert.Single(validation.Errors).Message);
    }

    /// <summary>
    /// Test double that records each requested URL and answers 200 with the body "GET " plus the
    /// URL, ignoring headers and cancellation.
    /// </summary>
    private sealed class EchoFetcher : IVibeWebFetcher
    {
        public List<string> Urls { get; } = [];

        public Task<VibeWebResponse> GetAsync(string url, IDictionary<string, string>? headers = null, CancellationToken ct = default)
        {
            Urls.Add(url);
            return Task.FromResult(new VibeWebResponse(200, "GET " + url, true));
        }
    }
}
