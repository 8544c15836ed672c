using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Vibes.App.Platforms.Windows.Services;
using Vibes.App.Services;
using SydeTor.Vibes.Abstractions;

namespace Vibes.App;

public static class MauiProgram
{
    private static IServiceProvider? _services;
    private static string? _logPath;

    public static IServiceProvider? GetServiceProvider() => _services;

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Vibes_DATA_DIR overrides the data root; an unset, empty or whitespace value falls back
        // to AppDataDirectory\Vibes.
        var dataRoot = Environment.GetEnvironmentVariable("Vibes_DATA_DIR");
        if (string.IsNullOrWhiteSpace(dataRoot))
            dataRoot = Path.Combine(FileSystem.AppDataDirectory, "Vibes");
        var paths = new VibesDataPaths(dataRoot);
        // Once this is set, LogToFile writes straight to the file instead of queuing.
        _logPath = paths.LogPath;

        // Filters match category prefixes, so app categories log from Debug while framework noise
        // is cut to Warning and above.
        builder.Logging.AddFilter("SydeTor", LogLevel.Information);
        builder.Logging.AddFilter("Vibes", LogLevel.Debug);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddSingleton<App>();
        builder.Services.AddVibesAppCore(paths);

        // Platform-specific native folder picker
        builder.Services.AddSingleton<IFolderPickerService, WindowsFolderPickerService>();

        // Native file save dialog
        builder.Services.AddSingleton<VibeFileSaver>();

        // Hosted services are started explicitly by StartHostedServices below
        // after Build().
        builder.Services.AddHostedService<VibeAgentScheduler>();

        var app = builder.Build();
        _services = app.Services;
        // Start is fire-and-forget, so hosted services may still be starting when the window
        // appears.
        StartHostedServices(app.Services);
        // Writes out any lines queued before _logPath was assigned.
        FlushPendingLog();
        return app;
    }

    /// <summary>
    /// Explicitly invoke StartAsync on every registered IHostedService.
    ///
    /// Each service runs on its own task so one slow or faulted service can't
    /// stall the rest. Errors are logged to the log file so we can spot a service
    /// that fails to start without it taking the app down.
    /// </summary>
    private static void StartHostedServices(IServiceProvider services)
    {
        foreach (var hosted in services.GetServices<IHostedService>())
        {
            var name = hosted.GetType().Name;
            // The task is discarded; every exception is caught inside, so none goes unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    await hosted.StartAsync(CancellationToken.None).ConfigureAwait(false);
                    LogToFile($"Hosted service {name} started.");
                }
                catch (Exception e)
                {
                    LogToFile($"Hosted service {name} FAILED to start: {e}");
                }
            });
        }
    }

    /// <summary>
    /// Concurrent because lines can arrive from hosted-service tasks and the UI thread at once.
    /// </summary>
    private static readonly ConcurrentQueue<string> _pendingLog = new();

    public static void LogToFile(string message)
    {
        // Local time of day only, no date, e.g. "14:03:07.250 Hosted service X started."
        var line = $"{DateTime.Now:HH:mm:ss.fff} {message}";
        if (_logPath is null)
        {
            _pendingLog.Enqueue(line);
            return;
        }
        TryAppend(line);
    }

    private static void FlushPendingLog()
    {
        while (_pendingLog.TryDequeue(out var line))
            TryAppend(line);
    }

    /// <summary>
    /// Any I/O exception drops the line silently.
    /// </summary>
    private static void TryAppend(string line)
    {
        try
        {
            if (_logPath is not null)
                File.AppendAllText(_logPath, line + Environment.NewLine);
        }
        catch
        {
            // logging is best-effort
        }
    }
}
