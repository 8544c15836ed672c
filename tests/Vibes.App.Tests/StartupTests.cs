/*
 * Starts the MAUI app the way startup does, with the data folder and web view port taken from
 * environment variables. It opens a window by hand, then polls until the samples are seeded and
 * the web view reports an address. It then checks that the stored app names match the sample
 * library and that the served page loads the Blazor script. The variables are process-wide, so
 * they are cleared in finally even when an assertion fails.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Samples;
using Vibes.App.Services;

namespace Vibes.App.Tests;

public sealed class StartupTests
{
    /// <summary>
    /// The start as Program.Main runs it: CreateMauiApp builds the services, the window opens, its
    /// Created event serves the pages and runs App.InitializeAsync, which seeds the samples into an
    /// empty data folder.
    /// </summary>
    [Fact]
    public async Task Start_serves_the_pages_and_seeds_the_samples_into_an_empty_data_folder()
    {
        var data = Path.Combine(Path.GetTempPath(), "vibes-start-" + Guid.NewGuid().ToString("n"));
        // Set before CreateMauiApp so the build reads a fresh, empty folder.
        Environment.SetEnvironmentVariable("Vibes_DATA_DIR", data);
        Environment.SetEnvironmentVariable("Vibes_WEBVIEW_PORT", "0");
        try
        {
            var app = MauiProgram.CreateMauiApp();
            // The window is created and its Created event raised by hand, which starts serving the
            // pages and the sample seeding.
            var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(null);
            ((IWindow)window).Created();

            var paths = app.Services.GetRequiredService<VibesDataPaths>();
            var webView = (BlazorWebView)((ContentPage)window.Page!).Content;
            await WaitUntilAsync(() => paths.HasSeededSamples && webView.ServedAddress is not null);

            var apps = await app.Services.GetRequiredService<IVibeService>().ListAppsAsync();
            // Both sides are sorted, so only the set of names has to match, not the listing order.
            Assert.Equal(VibeSampleLibrary.All().Select(s => s.App.Name).Order(), apps.Select(a => a.Name).Order());

            using var http = new HttpClient();
            var page = await http.GetStringAsync(webView.ServedAddress);
            Assert.Contains("_framework/blazor.web.js", page);
        }
        finally
        {
            Environment.SetEnvironmentVariable("Vibes_DATA_DIR", null);
            Environment.SetEnvironmentVariable("Vibes_WEBVIEW_PORT", null);
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds. The final check after the loop makes
        // a timeout fail the test.
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
