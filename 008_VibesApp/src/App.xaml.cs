/*
 * Builds the app's one window, optionally sized from two environment variables, and starts
 * background initialization once the window's Created event fires. Initialization runs off the UI
 * thread in its own dependency-injection scope. It first initializes the vibe service, then runs
 * two bootstrap steps that take catalog and adapter services. Last, it seeds sample apps only on a
 * first run that finds no apps. Any exception in that chain is written to the log file and does
 * not end the app.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Services.Adapters;
using SydeTor.Services.Abstractions;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Samples;
using Vibes.App.Services;

namespace Vibes.App;

public partial class App : Application
{
    /// <summary>
    /// Root provider supplied by DI; each initialization run creates its own scope from it.
    /// </summary>
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "Vibes"
        };
        ApplyCaptureWindowSize(window);

        // The task is discarded, so InitializeAsync must catch its own exceptions.
        window.Created += (_, _) => _ = InitializeAsync();

        return window;
    }

    private static void ApplyCaptureWindowSize(Window window)
    {
        var widthText = Environment.GetEnvironmentVariable("Vibes_CAPTURE_WIDTH");
        var heightText = Environment.GetEnvironmentVariable("Vibes_CAPTURE_HEIGHT");
        // Both values must parse and be positive, otherwise the window keeps its default size. For
        // example, width "1280" with height "abc" changes nothing.
        if (!double.TryParse(widthText, out var width)
            || !double.TryParse(heightText, out var height)
            || width <= 0
            || height <= 0)
        {
            return;
        }

        window.Width = width;
        window.Height = height;
        // Sized windows are also placed at a fixed 40,40 position.
        window.X = 40;
        window.Y = 40;
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The scope lives until this lambda completes, so every service resolved here shares
            // it and is disposed with it.
            await Task.Run(async () =>
            {
                using var scope = _services.CreateScope();
                var vibes = scope.ServiceProvider.GetRequiredService<IVibeService>();
                await vibes.InitializeAsync();
                await VibeServiceBootstrap.EnsureAsync(
                    scope.ServiceProvider.GetRequiredService<SydeTor.Services.Abstractions.IServiceCatalog>(),
                    scope.ServiceProvider.GetRequiredService<BuiltinServiceAdapter>(),
                    scope.ServiceProvider.GetRequiredService<SydeTor.Vibes.Abstractions.IVibeWebFetcher>());
                await VibesHostServiceBootstrap.EnsureAsync(
                    scope.ServiceProvider.GetRequiredService<SydeTor.Services.Abstractions.IServiceCatalog>(),
                    scope.ServiceProvider.GetRequiredService<BuiltinServiceAdapter>(),
                    scope.ServiceProvider.GetRequiredService<IInstalledAppCatalog>(),
                    scope.ServiceProvider.GetRequiredService<ICalendarWeatherProvider>(),
                    scope.ServiceProvider.GetRequiredService<ISystemTroubleshooterService>());

                var paths = scope.ServiceProvider.GetRequiredService<VibesDataPaths>();
                // Both conditions are needed. If the user later deletes every app, the flag stays
                // set and no reseed happens. If apps already exist on a first run, nothing is
                // seeded and the flag is not set.
                if (!paths.HasSeededSamples && (await vibes.ListAppsAsync()).Count == 0)
                {
                    await VibeSampleSeeder.InstallAllAsync(vibes);
                    // The flag is set only after installation completes; if InstallAllAsync
                    // throws, the flag stays unset.
                    paths.MarkSamplesSeeded();
                }
            });
        }
        catch (Exception ex)
        {
            MauiProgram.LogToFile($"Vibes startup init failed: {ex}");
        }
    }
}
