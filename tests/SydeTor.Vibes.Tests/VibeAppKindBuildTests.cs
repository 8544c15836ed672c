/*
 * Checks the built-in app kinds through the engine as the program registers it. Each description
 * must produce its kind both from the model's design and offline. When built from the model, the
 * kind's settings object, found under its own key in the design, must come through, for example
 * its title. A second test edits a calendar weather app: the model's JSON settings replace the
 * stored ones, and the result message lists each change as old → new. Keys that are not settings
 * are left out of the message.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Tests;

/// <summary>The built-in kinds a description asks for, built by the engine as the program registers it: from the model's design and offline.</summary>
public sealed class VibeAppKindBuildTests : IDisposable
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), "vibes-kinds-" + Guid.NewGuid().ToString("n") + ".db");

    public void Dispose()
    {
        try { File.Delete(_db); } catch (IOException) { }
    }

    /// <summary>
    /// Each case pairs a description with the design key that holds that kind's settings.
    /// </summary>
    [Theory]
    [InlineData("A neon maze chase game with pellets and lives", "game", VibeAppKind.ArcadeGame)]
    [InlineData("A launcher of my installed apps", "launcher", VibeAppKind.AppLauncher)]
    [InlineData("A system troubleshooter for my slow computer", "systemTroubleshooter", VibeAppKind.SystemTroubleshooter)]
    [InlineData("A calendar weather view for my events", "calendarWeather", VibeAppKind.CalendarWeather)]
    public async Task Kind_the_description_asks_for_is_built_with_the_models_settings_and_offline(string description, string settings, VibeAppKind kind)
    {
        // Every design has the same single entity and differs only in the settings key, whose
        // object sets the title "Mapped".
        var design = new JsonObject
        {
            ["name"] = "Mine",
            ["entities"] = new JsonArray(new JsonObject { ["name"] = "Note", ["fields"] = new JsonArray(new JsonObject { ["label"] = "Text", ["type"] = "text" }) }),
            [settings] = new JsonObject { ["title"] = "Mapped" },
        };
        using var provider = new ServiceCollection().AddSingleton(DesignModel.Answering(design.ToJsonString()))
            .AddVibesEngine(o => o.DatabasePath = _db).BuildServiceProvider();
        var vibes = provider.GetRequiredService<IVibeService>();
        await vibes.InitializeAsync();

        // The app is reloaded by id, so the kind and settings are checked as stored, not as
        // returned from creation.
        var app = (await vibes.GetAppAsync((await vibes.CreateAppFromTextAsync(description)).App!.Id))!;
        Assert.Equal(kind, app.Kind);
        // Only the settings for the built kind are set, so the ?? chain reaches the one title
        // present.
        Assert.Equal("Mapped", app.Game?.Title ?? app.Launcher?.Title ?? app.SystemTroubleshooter?.Title ?? app.CalendarWeather?.Title);
        // Offline building must pick the same kind from the description alone.
        Assert.Equal(kind, (await vibes.CreateAppOfflineAsync(description)).App!.Kind);
    }

    [Fact]
    public async Task Edit_of_a_kind_app_puts_the_settings_the_model_gives_over_its_spec_and_says_what_changed()
    {
        // "nothing" is not a setting, so it is absent from the change message. The defaults it
        // replaces are 14 days, no location and hourly off, and the title is not part of the edit.
        using var provider = new ServiceCollection().AddSingleton(DesignModel.Answering("""{"days":3,"defaultLocation":"Seattle","showHourly":true,"nothing":1}"""))
            .AddVibesEngine(o => o.DatabasePath = _db).BuildServiceProvider();
        var vibes = provider.GetRequiredService<IVibeService>();
        await vibes.InitializeAsync();

        var result = await vibes.EditAppAsync((await vibes.CreateAppOfflineAsync("A calendar weather view")).App!.Id, "days 3, default location Seattle, show hourly on");
        // Each changed setting appears once with its old and new value, in the order days,
        // location, hourly.
        Assert.Equal((true, "Days: 14 → 3, Default location: none → Seattle, Show hourly: off → on."), (result.Success, result.Message));
        var weather = (await vibes.GetAppAsync(result.App!.Id))!.CalendarWeather!;
        Assert.Equal((3, "Seattle", true, "Calendar Weather"), (weather.Days, weather.DefaultLocation, weather.ShowHourly, weather.Title));
    }
}
