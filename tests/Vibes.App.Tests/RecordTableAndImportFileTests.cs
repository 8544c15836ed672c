using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;
using SydeTor.Vibes.Packaging;
using Vibes.App.Components.Pages;
using Vibes.App.Services;

namespace Vibes.App.Tests;

/// <summary>A reference column shows the linked record's title; /import installs an opened .vibe file.</summary>
public sealed class RecordTableAndImportFileTests : IAsyncDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly BunitContext _ctx = new();
    private readonly string _data = Path.Combine(Path.GetTempPath(), "vibes-h23-" + Guid.NewGuid().ToString("n"));

    public RecordTableAndImportFileTests()
    {
        _ctx.Services.AddVibesAppCore(new VibesDataPaths(_data));
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    private IVibeService Vibes => _ctx.Services.GetRequiredService<IVibeService>();

    private async Task<VibeAppDefinition> BuildAsync(string description)
    {
        await Vibes.InitializeAsync();
        return (await Vibes.CreateAppOfflineAsync(description)).App!;
    }

    [Fact]
    public async Task Tasks_table_shows_the_linked_projects_name()
    {
        var app = await BuildAsync("a project planner");
        var project = (await Vibes.CreateRecordAsync(app, new VibeRecord { EntityId = "projects", Values = { ["name"] = "Launch" } })).Record!;
        Assert.True((await Vibes.CreateRecordAsync(app, new VibeRecord { EntityId = "tasks", Values = { ["title"] = "Write copy", ["project"] = project.Id } })).Success);

        var cut = _ctx.Render<AppView>(p => p.Add(x => x.Slug, app.Slug));
        cut.WaitForAssertion(() => Assert.Contains("Launch", cut.Markup), Wait);
        await cut.InvokeAsync(() => cut.FindAll("button.vibe-entitytab").Single(b => b.TextContent == "Tasks").Click());

        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("td"), td => td.TextContent == "Launch"), Wait);
        Assert.DoesNotContain(project.Id, cut.Markup);
    }

    [Fact]
    public async Task Import_installs_an_opened_vibe_file()
    {
        var source = await BuildAsync("a task tracker");
        var json = VibePackager.ToJson(await Vibes.ExportPackageAsync(source.Id));

        var appsChanged = 0;
        _ctx.Services.GetRequiredService<VibesUiState>().AppsChanged += () => appsChanged++;
        var cut = _ctx.Render<ImportVibe>();
        await cut.InvokeAsync(() => cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(json, "tasks.vibe")));
        cut.WaitForAssertion(() => Assert.Contains(source.Name, cut.Markup), Wait);
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == "Install").Click());

        cut.WaitForAssertion(() => Assert.Equal(2, Vibes.ListAppsAsync().Result.Count), Wait);
        var installed = (await Vibes.ListAppsAsync()).Single(a => a.Id != source.Id);
        Assert.EndsWith("/app/" + installed.Slug, _ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Equal(1, appsChanged); // the sidebar's MY APPS list reloads
    }

    public async ValueTask DisposeAsync()
    {
        await _ctx.DisposeAsync();
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { }
    }
}
