/*
 * Renders app pages with bUnit while MAUI Essentials runs over a temporary HOME, so preferences,
 * stored keys, the clipboard and saved files stay in a folder the test owns and deletes. The
 * constructor points HOME at that folder, clears XDG_DATA_HOME, and installs Essentials on the
 * data folder. It then registers the app core, the folder picker and the file saver. JS interop is
 * loose, so script calls from pages need no setup. Tests create apps through IVibeService, render
 * a page, click buttons by their trailing label and wait for the markup to change.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Essentials.Host;
using Microsoft.Maui.Storage;
using SydeTor.Vibes.Abstractions;
using Vibes.App.Components.Pages;
using Vibes.App.Platforms.Windows.Services;
using Vibes.App.Services;

namespace Vibes.App.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other collection.
/// </summary>
[CollectionDefinition(nameof(MauiEssentialsTests), DisableParallelization = true)]
public sealed class MauiEssentialsCollection;

/// <summary>
/// The jobs that reach MAUI Essentials, with its host part set up as Program.Main does (EssentialsHost.Install), on
/// pages over AddVibesAppCore. They change the process's Essentials defaults and HOME (a temp folder with no user
/// folders in it), so they run alone.
/// </summary>
[Collection(nameof(MauiEssentialsTests))]
public sealed class MauiEssentialsTests : IAsyncDisposable
{
    /// <summary>
    /// The upper bound for each WaitForAssertion while a page finishes its asynchronous work.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly string _home = Path.Combine(Path.GetTempPath(), "vibes-home-" + Guid.NewGuid().ToString("n"));
    /// <summary>
    /// Saved so that DisposeAsync can put the variable back.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _oldXdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly BunitContext _ctx = new();

    public MauiEssentialsTests()
    {
        Directory.CreateDirectory(_home);
        Environment.SetEnvironmentVariable("HOME", _home);
        // Cleared so that folder lookups which read this variable fall back to HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        EssentialsHost.Install(Path.Combine(_home, "data"));
        _ctx.Services.AddVibesAppCore(new VibesDataPaths(Path.Combine(_home, "data")));
        _ctx.Services.AddSingleton<IFolderPickerService, WindowsFolderPickerService>();
        _ctx.Services.AddSingleton<VibeFileSaver>();
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    private IVibeService Vibes => _ctx.Services.GetRequiredService<IVibeService>();

    /// <summary>
    /// Creates an offline task tracker and adds one record per title under the schema's title
    /// field, asserting that each create succeeds.
    /// </summary>
    private async Task<SydeTor.Vibes.Models.VibeAppDefinition> TaskTrackerAsync(params string[] titles)
    {
        await Vibes.InitializeAsync();
        var app = (await Vibes.CreateAppOfflineAsync("a task tracker")).App!;
        foreach (var title in titles)
            Assert.True((await Vibes.CreateRecordAsync(app, new() { Values = { [app.Schema.ResolveTitleField()] = title } })).Success);
        return app;
    }

    /// <summary>
    /// Clicks the first button whose trimmed text ends with the label, so a button with text before
    /// its label still matches. The click runs inside InvokeAsync, on the renderer's dispatcher.
    /// </summary>
    private static Task ClickAsync<T>(IRenderedComponent<T> cut, string label) where T : Microsoft.AspNetCore.Components.IComponent
        => cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim().EndsWith(label)).Click());

    [Fact]
    public async Task Crm_url_and_key_are_shown_again_after_a_restart()
    {
        var cut = _ctx.Render<Settings>();
        await cut.InvokeAsync(() => cut.Find("input[placeholder='https://team.crm.example']").Change("http://crm.test/api"));
        await cut.InvokeAsync(() => cut.Find("input[placeholder='vk_…']").Change("vk_test"));
        await ClickAsync(cut, "Save");
        cut.WaitForAssertion(() => Assert.Contains("Saved. Apps you build", cut.Markup), Wait);

        // Installing Essentials again on the same folder and rendering a new Settings page acts as
        // a restart, so both values must be read back from storage.
        EssentialsHost.Install(Path.Combine(_home, "data"));
        var again = _ctx.Render<Settings>();
        again.WaitForAssertion(() => Assert.Equal("vk_test", again.Find("input[placeholder='vk_…']").GetAttribute("value")), Wait);
        Assert.Equal("http://crm.test/api", again.Find("input[placeholder='https://team.crm.example']").GetAttribute("value"));
    }

    [Fact]
    public async Task Build_offline_with_crm_data_builds_what_was_described_and_refuses_a_copy_of_the_crms_contacts()
    {
        // Clients from the HTTP client factory use the Crm handler, so CRM calls never reach the
        // network.
        _ctx.Services.ConfigureHttpClientDefaults(http => http.ConfigurePrimaryHttpMessageHandler(() => new Crm()));
        Preferences.Default.Set("vibes.crm.base_url", "http://crm.test/v1");
        await SecureStorage.Default.SetAsync("vibes.crm.api_key", "vk_test");
        await Vibes.InitializeAsync();

        async Task<IRenderedComponent<CreateApp>> BuildAsync(string description)
        {
            var cut = _ctx.Render<CreateApp>();
            // Ticks the first checkbox on the page, then types the description.
            await cut.InvokeAsync(() => cut.Find("input[type=checkbox]").Change(true));
            await cut.InvokeAsync(() => cut.Find("textarea").Input(description));
            await ClickAsync(cut, "Build offline");
            return cut;
        }

        var followUps = await BuildAsync("Follow-up calls with a due date, a note and an outcome");
        var nav = _ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        // A successful build navigates to an /app/ address.
        followUps.WaitForAssertion(() => Assert.Contains("/app/", nav.Uri), Wait);
        var contacts = await BuildAsync("A list of my contacts");
        // The contacts request is refused because the CRM already holds Contacts, so only the
        // first app exists afterwards.
        contacts.WaitForAssertion(() => Assert.Contains("which your CRM already holds as Contacts", contacts.Markup), Wait);
        Assert.Single(await Vibes.ListAppsAsync());
    }

    /// <summary>A CRM whose key reads its one record kind, Contacts.</summary>
    private sealed class Crm : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with 200. A path ending in /me gets a user with read scope, and
        /// any other path gets the single record kind.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(request.RequestUri!.AbsolutePath.EndsWith("/me")
                ? """{"user":"Dana","scopes":["data:read"]}"""
                : """[{"key":"contacts","name":"Contact","pluralName":"Contacts","fields":[{"key":"email","label":"Email","type":"email"}]}]""") });
    }

    [Fact]
    public async Task Csv_export_writes_a_file_whose_pasted_text_imports_the_same_rows()
    {
        var app = await TaskTrackerAsync("Buy milk", "Call Ann");
        var cut = _ctx.Render<AppView>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains("Call Ann", cut.Markup), Wait);

        await ClickAsync(cut, "Export CSV");
        cut.WaitForAssertion(() => Assert.Contains("(also copied to the clipboard)", cut.Markup), Wait);
        // Exactly one CSV file must exist anywhere under the temporary HOME.
        var file = Assert.Single(Directory.GetFiles(_home, "*.csv", SearchOption.AllDirectories));
        Assert.Contains("Call Ann", File.ReadAllText(file));

        await ClickAsync(cut, "Import CSV");
        await ClickAsync(cut, "Paste CSV from clipboard");
        // Pasting reads back what the export copied to the clipboard and finds both rows.
        cut.WaitForAssertion(() => Assert.Contains("Found 2 rows", cut.Find(".vibe-dialog").TextContent), Wait);
        await cut.InvokeAsync(() => cut.FindAll(".vibe-dialog__foot button").Single(b => b.TextContent.Trim() == "Import").Click());
        cut.WaitForAssertion(() => Assert.Contains("Imported 2 of 2 rows", cut.Markup), Wait);
        // Two original rows plus two imported rows make four, so the import adds rows rather than
        // matching them.
        Assert.Equal(4, await Vibes.CountRecordsAsync(app));
    }

    [Fact]
    public async Task Internals_copy_then_paste_round_trips_the_package()
    {
        var app = await TaskTrackerAsync();
        var cut = _ctx.Render<AppInternals>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains("Export package", cut.Markup), Wait);

        await ClickAsync(cut, "Export package");
        await ClickAsync(cut, "Copy to clipboard");
        await ClickAsync(cut, "Paste from clipboard");

        // The exported text must equal what pasting placed into the import box, which closes the
        // clipboard round trip.
        var exported = cut.Find(".vibe-internals__share textarea").TextContent;
        Assert.Contains(app.Name, exported);
        Assert.Equal(exported, cut.Find("textarea[placeholder^='{ \"format\"']").GetAttribute("value"));
    }

    [Fact]
    public async Task Save_as_vibe_file_writes_a_file_that_installs_when_there_is_no_documents_folder()
    {
        var app = await TaskTrackerAsync();
        var cut = _ctx.Render<AppInternals>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains("Save as .vibe file", cut.Markup), Wait);

        await ClickAsync(cut, "Save as .vibe file");
        cut.WaitForAssertion(() => Assert.Contains("Saved " + app.Slug + ".vibe", cut.Markup), Wait);
        // There is no documents folder under the temporary HOME, yet the file still lands
        // somewhere beneath it.
        var file = Assert.Single(Directory.GetFiles(_home, "*.vibe", SearchOption.AllDirectories));

        var installed = await Vibes.ImportPackageJsonAsync(File.ReadAllText(file));
        Assert.True(installed.Success, installed.Message);
    }

    [Fact]
    public void The_app_starts_without_a_data_folder_setting()
    {
        var oldData = Environment.GetEnvironmentVariable("Vibes_DATA_DIR");
        // With Vibes_DATA_DIR cleared, the root must be AppDataDirectory plus Vibes, and here that
        // lies under the temporary HOME.
        Environment.SetEnvironmentVariable("Vibes_DATA_DIR", null);
        try
        {
            var paths = MauiProgram.CreateMauiApp().Services.GetRequiredService<VibesDataPaths>();
            Assert.Equal(Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "Vibes"), paths.RootDirectory);
            Assert.StartsWith(_home, paths.RootDirectory);
        }
        finally { Environment.SetEnvironmentVariable("Vibes_DATA_DIR", oldData); }
    }

    public async ValueTask DisposeAsync()
    {
        // The bUnit context is disposed before the environment is restored. An IOException while
        // deleting the folder is swallowed so cleanup cannot fail the test.
        await _ctx.DisposeAsync();
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdgData);
        try { Directory.Delete(_home, recursive: true); } catch (IOException) { }
    }
}
