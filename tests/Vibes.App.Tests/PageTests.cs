/*
 * Renders each Blazor page with bUnit over the app's real service registrations and drives it as a
 * user would, by typing and clicking. It then checks both the markup and what was stored, read
 * back through IVibeService or other services from the same container. The constructor gives every
 * test instance its own BunitContext and its own data folder, and all registrations happen there,
 * before any test resolves a service. DisposeAsync closes the context first and then removes the
 * folder. HTTP calls made through the client factory end in a local 404, so paths that need a
 * server fall back or fail quickly.
 */
using System.Net;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Adapters;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Packaging;
using SydeTor.Vibes.Samples;
using Vibes.App.Components.Pages;
using Vibes.App.Platforms.Windows.Services;
using Vibes.App.Services;

namespace Vibes.App.Tests;

/// <summary>
/// The pages' jobs, rendered over the services of AddVibesAppCore on a temp data folder (with the two
/// registrations MauiProgram adds beside it). Outside servers are not reached: every HTTP client answers 404.
/// </summary>
public sealed class PageTests : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for each WaitForAssertion and WaitForElement. Pages load asynchronously, so a
    /// check is retried until it passes or 20 seconds have passed.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly BunitContext _ctx = new();
    /// <summary>
    /// A GUID in "n" format (32 hex digits, no dashes) gives each test instance its own folder, so
    /// tests never see each other's apps, records or credentials.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "vibes-pages-" + Guid.NewGuid().ToString("n"));

    public PageTests()
    {
        _ctx.Services.AddVibesAppCore(new VibesDataPaths(_data));
        _ctx.Services.AddSingleton<IFolderPickerService, WindowsFolderPickerService>();
        _ctx.Services.AddSingleton<VibeFileSaver>();
        // Applies to every client made through IHttpClientFactory. The primary handler is
        // replaced, so no request leaves the process.
        _ctx.Services.ConfigureHttpClientDefaults(http => http.ConfigurePrimaryHttpMessageHandler(() => new NotFoundHandler()));
        // Loose mode returns default results for JS interop calls that were not set up, instead of
        // throwing. Pages that call into JavaScript still render.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    private IVibeService Vibes => _ctx.Services.GetRequiredService<IVibeService>();
    private NavigationManager Nav => _ctx.Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// Shared setup for tests that need an existing app. It initializes the store, builds "a task
    /// tracker" without a model, and fails with the service's own message if the build did not
    /// succeed. After that check, App can be dereferenced.
    /// </summary>
    private async Task<SydeTor.Vibes.Models.VibeAppDefinition> TaskTrackerAsync()
    {
        await Vibes.InitializeAsync();
        var built = await Vibes.CreateAppOfflineAsync("a task tracker");
        Assert.True(built.Success, built.Message);
        return built.App!;
    }

    [Fact]
    public async Task Gallery_lists_the_apps()
    {
        await Vibes.InitializeAsync();
        await VibeSampleSeeder.InstallAllAsync(Vibes);

        var cut = _ctx.Render<Gallery>();

        // One "a.vibe-card" per sample in the library. After InstallAllAsync, the card count must
        // equal VibeSampleLibrary.All().Count.
        cut.WaitForAssertion(() => Assert.Equal(VibeSampleLibrary.All().Count, cut.FindAll("a.vibe-card").Count), Wait);
        Assert.Contains("Task Tracker", cut.Markup);
    }

    [Fact]
    public async Task Create_builds_an_app_and_opens_it()
    {
        await Vibes.InitializeAsync();
        var cut = _ctx.Render<CreateApp>();

        // Each find and its event run together on the renderer's dispatcher, so a re-render cannot
        // swap the element between the lookup and the event.
        await cut.InvokeAsync(() => cut.Find("textarea").Input("a reading list of books with a status"));
        // Single makes the test fail if there is not exactly one button whose text contains "Build
        // offline".
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Build offline")).Click());

        // The build finishes by navigating, so the test waits for the URL to change before it
        // reads the store.
        cut.WaitForAssertion(() => Assert.Contains("/app/", Nav.Uri), Wait);
        // The store was empty before, so exactly one app must exist, and the navigation must
        // target that app's slug.
        var app = Assert.Single(await Vibes.ListAppsAsync());
        Assert.EndsWith("/app/" + app.Slug, Nav.Uri);
    }

    [Fact]
    public async Task App_page_adds_a_record()
    {
        var app = await TaskTrackerAsync();
        var cut = _ctx.Render<AppView>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains(app.Name, cut.Markup), Wait);

        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains("Add ")).Click());
        // The form input for a field has the id "f-" plus the field's Id, so the title field's Id
        // gives the selector used below.
        var title = app.Schema.Field(app.Schema.ResolveTitleField())!;
        // The form appears only after the Add click has been handled, so the test waits for its
        // input.
        cut.WaitForElement("#f-" + title.Id, Wait);
        // Change raises onchange, which is the event the form's binding reacts to here, unlike the
        // Input used on the textarea elsewhere.
        await cut.InvokeAsync(() => cut.Find("#f-" + title.Id).Change("Buy milk"));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click());

        cut.WaitForAssertion(() => Assert.Contains("Buy milk", cut.Markup), Wait);
        // The saved record must be in the store as well as on screen.
        Assert.Equal(1, await Vibes.CountRecordsAsync(app));
    }

    [Fact]
    public async Task Designer_adds_a_field_and_saves_the_app()
    {
        var app = await TaskTrackerAsync();
        var cut = _ctx.Render<FormDesigner>(p => p.Add(x => x.Slug, app.Slug));
        // The first field's label appearing shows that the designer has loaded the app by slug.
        cut.WaitForAssertion(() => Assert.Contains(app.Schema.Fields[0].Label, cut.Markup), Wait);

        await cut.InvokeAsync(() => cut.Find("button.fd-add").Click());
        // The row added by fd-add is the last one, so the last label input belongs to the new
        // field.
        await cut.InvokeAsync(() => cut.FindAll("input.fd-row__label").Last().Input("Reviewer"));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Save changes").Click());

        // After saving, the designer navigates to the app page with a "saved=" query. The test
        // waits for that before it reads the stored app.
        cut.WaitForAssertion(() => Assert.Contains("/app/" + app.Slug + "?saved=", Nav.Uri), Wait);
        var saved = await Vibes.GetAppBySlugAsync(app.Slug);
        // Exactly one field was added. For example, a schema of 4 fields must come back with 5.
        Assert.Equal(app.Schema.Fields.Count + 1, saved!.Schema.Fields.Count);
        Assert.Contains(saved.Schema.Fields, f => f.Label == "Reviewer");
    }

    [Fact]
    public async Task Internals_show_the_app()
    {
        var app = await TaskTrackerAsync();
        var cut = _ctx.Render<AppInternals>(p => p.Add(x => x.Slug, app.Slug));

        // The heading wraps the app name in typographic quotes, so the expected text uses them
        // too.
        cut.WaitForAssertion(() => Assert.Contains("Inside “" + app.Name + "”", cut.Markup), Wait);
    }

    [Fact]
    public async Task Internals_delete_the_opened_tool_after_its_name_was_edited()
    {
        var app = await TaskTrackerAsync();
        // Two tools are defined straight through the dynamic tool host on the stored app, before
        // the page is rendered, so the page lists them on load.
        var host = new SydeTor.Vibes.Agents.VibeDynamicToolHost(app,
            _ctx.Services.GetRequiredService<IVibeStore>(), _ctx.Services.GetRequiredService<IServiceHttpClient>());
        Assert.True((await host.DefineAsync("count_open", "", "return 1;", [], null, null)).Ok);
        Assert.True((await host.DefineAsync("count_done", "", "return 2;", [], null, null)).Ok);
        var cut = _ctx.Render<AppInternals>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains("count_open", cut.Markup), Wait);

        // The test expects the first "View / edit" button to open count_open.
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "View / edit").Click());
        // The name box of the open tool is changed to "count_done", the other tool's name. Delete
        // must still remove the tool that was opened, not the one whose name now matches the
        // edited text.
        await cut.InvokeAsync(() => cut.Find("input[placeholder='get_weather']").Change("count_done"));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Delete").Click());

        cut.WaitForAssertion(() => Assert.DoesNotContain("count_open", cut.Markup), Wait);
        var saved = await Vibes.GetAppBySlugAsync(app.Slug);
        // After the delete, only count_done is left in the stored app.
        Assert.Equal(["count_done"], saved!.Tools.Select(t => t.Name));
    }

    [Fact]
    public async Task Display_code_shows_each_records_own_values()
    {
        // Both records hold the same status, so any difference in output comes only from the
        // display code reading "owner".
        var field = new VibeField { Name = "status", DisplayCode = "return (string)Values[\"owner\"];" };
        var ann = new VibeRecord { Values = { ["status"] = "open", ["owner"] = "Ann" } };
        var bob = new VibeRecord { Values = { ["status"] = "open", ["owner"] = "Bob" } };
        var cut = _ctx.Render<Vibes.App.Components.Shared.FormattedValue>(p => p.Add(x => x.Field, field).Add(x => x.Record, ann));
        cut.WaitForAssertion(() => Assert.Contains("Ann", cut.Markup), Wait);

        // Re-renders the same component instance with a different Record. "Bob" must appear, which
        // shows the display code runs again for the new record.
        cut.Render(p => p.Add(x => x.Field, field).Add(x => x.Record, bob));

        cut.WaitForAssertion(() => Assert.Contains("Bob", cut.Markup), Wait);
    }

    [Fact]
    public async Task Credentials_kept_when_the_file_was_busy_at_start()
    {
        Directory.CreateDirectory(_data);
        var file = Path.Combine(_data, "service-credentials.json");
        File.WriteAllText(file, """{"weather":"key-1"}""");
        ICredentialStore store;
        // The file is held open with FileShare.None only while the store is resolved, so anything
        // the store reads during construction meets a locked file.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            store = _ctx.Services.GetRequiredService<ICredentialStore>();

        // The write happens after the lock is released.
        await store.SetAsync("maps", "key-2");

        // A fresh store on the same folder must still find the key that was there before the lock,
        // beside the new one. The write must not have replaced the file with only "maps".
        var reopened = new JsonCredentialStore(new VibesDataPaths(_data));
        Assert.Equal("key-1", await reopened.GetAsync("weather"));
        Assert.Equal("key-2", await reopened.GetAsync("maps"));
    }

    [Fact]
    public async Task Troubleshooter_treats_a_crashed_program_as_a_crash()
    {
        var troubleshooter = _ctx.Services.GetRequiredService<ISystemTroubleshooterService>();
        // The snapshot is collected first, because the question carries it.
        var snapshot = await troubleshooter.CollectSnapshotAsync(new VibeSystemTroubleshooterSpec());

        // The question says a program crashed, and the answer is expected to point to Reliability
        // Monitor.
        var answer = await troubleshooter.AnswerAsync(new SystemTroubleshooterQuestion("My program crashed", snapshot, []));

        Assert.Contains("Reliability Monitor", answer.Answer);
    }

    [Fact]
    public async Task Import_previews_a_staged_package_and_installs_it()
    {
        var source = await TaskTrackerAsync();
        var added = await Vibes.CreateRecordAsync(source, new SydeTor.Vibes.Models.VibeRecord
        {
            Values = { [source.Schema.ResolveTitleField()] = "Buy milk" },
        });
        Assert.True(added.Success);
        // The exported package, serialized, holds the app and its one record.
        var json = SydeTor.Vibes.Packaging.VibePackager.ToJson(await Vibes.ExportPackageAsync(source.Id));
        // Staging the JSON as a paste gives ImportVibe a package to preview without any file or
        // clipboard.
        _ctx.Services.GetRequiredService<SydeTor.Vibes.Sharing.VibeImportStagingService>()
            .Stage(new SydeTor.Vibes.Sharing.StagedVibeImport(json, "paste", "pasted JSON"));

        var cut = _ctx.Render<ImportVibe>();
        // This is checked right after Render without waiting, so the preview must already be in
        // the first render.
        Assert.Contains(source.Name, cut.Markup);
        Assert.Contains("1 record", cut.Markup);
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Install").Click());

        cut.WaitForAssertion(() => Assert.Contains("/app/", Nav.Uri), Wait);
        // The installed copy gets a new Id, which tells it apart from the source app.
        var installed = (await Vibes.ListAppsAsync()).Single(a => a.Id != source.Id);
        Assert.EndsWith("/app/" + installed.Slug, Nav.Uri);
        Assert.Equal(1, await Vibes.CountRecordsAsync(installed));
    }

    [Fact]
    public async Task Services_page_lists_the_services()
    {
        // Registers the built-in services in the catalog, so the Services page has entries such as
        // installed_apps_list and calendar_weather_forecast to list.
        await VibesHostServiceBootstrap.EnsureAsync(
            _ctx.Services.GetRequiredService<IServiceCatalog>(),
            _ctx.Services.GetRequiredService<BuiltinServiceAdapter>(),
            _ctx.Services.GetRequiredService<IInstalledAppCatalog>(),
            _ctx.Services.GetRequiredService<ICalendarWeatherProvider>(),
            _ctx.Services.GetRequiredService<ISystemTroubleshooterService>());

        var cut = _ctx.Render<Vibes.App.Components.Pages.Services>();

        cut.WaitForAssertion(() => Assert.Contains("installed_apps_list", cut.Markup), Wait);
        Assert.Contains("calendar_weather_forecast", cut.Markup);
    }

    [Fact]
    public async Task Settings_saves_a_provider_key()
    {
        var cut = _ctx.Render<Settings>();

        // The page goes on loading (subscription and Ollama checks) and re-renders meanwhile, so each find and its
        // event run on the renderer together.
        await cut.InvokeAsync(() => cut.Find("input[placeholder='Paste your OpenAI key']").Change("sk-test-settings"));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Connect").Click());

        var settings = _ctx.Services.GetRequiredService<ILlmSettingsProvider>();
        // The assertion callback is synchronous, so the async getter is read through Result on
        // each retry.
        cut.WaitForAssertion(() => Assert.Equal("sk-test-settings", settings.GetProviderSettingsAsync("OpenAI").Result?.ApiKey), Wait);
        // Connecting also makes OpenAI the preferred provider for the "vibe-builder" function.
        Assert.Equal("OpenAI", (await settings.GetFunctionPreferenceAsync("vibe-builder"))?.PreferredProvider);
    }

    [Fact]
    public async Task Setup_saves_a_provider_key_before_it_checks_it()
    {
        var cut = _ctx.Render<SetupKey>();

        await cut.InvokeAsync(() => cut.Find("input[type=password]").Input("sk-test-setup"));
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Connect").Click());

        // The check reaches no server here, so the page offers to go on with the saved key.
        cut.WaitForAssertion(() => Assert.Contains("Continue anyway", cut.Markup), Wait);
        // Every HTTP call gets a 404, so the key check fails. The key must still have been stored
        // before the check.
        var saved = _ctx.Services.GetRequiredService<ILlmSettingsProvider>().GetProviderSettingsAsync("OpenAI").Result;
        Assert.Equal("sk-test-setup", saved?.ApiKey);
    }

    [Fact]
    public async Task Tasks_table_shows_the_linked_projects_name()
    {
        await Vibes.InitializeAsync();
        var app = (await Vibes.CreateAppOfflineAsync("a project planner")).App!;
        // The task's "project" value is the project record's Id. This links the two entities.
        var project = (await Vibes.CreateRecordAsync(app, new VibeRecord { EntityId = "projects", Values = { ["name"] = "Launch" } })).Record!;
        Assert.True((await Vibes.CreateRecordAsync(app, new VibeRecord { EntityId = "tasks", Values = { ["title"] = "Write copy", ["project"] = project.Id } })).Success);

        var cut = _ctx.Render<AppView>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains("Launch", cut.Markup), Wait);
        // TextContent is compared exactly, so the tab label must be "Tasks" with no surrounding
        // text.
        await cut.InvokeAsync(() => cut.FindAll("button.vibe-entitytab").Single(b => b.TextContent == "Tasks").Click());

        // A cell must show the linked project's name, and the raw Id must not appear anywhere in
        // the markup.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("td"), td => td.TextContent == "Launch"), Wait);
        Assert.DoesNotContain(project.Id, cut.Markup);
    }

    [Fact]
    public async Task Import_installs_an_opened_vibe_file()
    {
        var source = await TaskTrackerAsync();
        var json = VibePackager.ToJson(await Vibes.ExportPackageAsync(source.Id));

        var appsChanged = 0;
        // Counts AppsChanged raises, so the test can check that installing notifies exactly once.
        _ctx.Services.GetRequiredService<VibesUiState>().AppsChanged += () => appsChanged++;
        var cut = _ctx.Render<ImportVibe>();
        // Uploads the JSON as a file named "tasks.vibe" through the page's InputFile component.
        await cut.InvokeAsync(() => cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(json, "tasks.vibe")));
        cut.WaitForAssertion(() => Assert.Contains(source.Name, cut.Markup), Wait);
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Install").Click());

        // Installing is complete once the source and its copy are both stored.
        cut.WaitForAssertion(() => Assert.Equal(2, Vibes.ListAppsAsync().Result.Count), Wait);
        var installed = (await Vibes.ListAppsAsync()).Single(a => a.Id != source.Id);
        Assert.EndsWith("/app/" + installed.Slug, Nav.Uri);
        Assert.Equal(1, appsChanged); // the sidebar's MY APPS list reloads
    }

    public async ValueTask DisposeAsync()
    {
        // The context is disposed before the folder is deleted. An IOException during the delete
        // is swallowed so that cleanup does not fail the test.
        await _ctx.DisposeAsync();
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { }
    }

    private sealed class NotFoundHandler : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets a 404 response, with the request attached to it.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
    }
}
