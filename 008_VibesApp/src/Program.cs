using System.Runtime.InteropServices;
using Microsoft.Maui.Essentials.Host;

namespace Vibes.App;

/// <summary>
/// The process entry: sets up the host's part of MAUI Essentials (the stand-in EssentialsHost, which keeps preferences
/// in the data folder), builds the app, opens its window (App.CreateWindow, then the window's Created event, which runs
/// App.InitializeAsync) and keeps the process running until it is stopped (Ctrl+C or a stop signal).
/// </summary>
public static class Program
{
    public static void Main()
    {
        EssentialsHost.Install(Environment.GetEnvironmentVariable("Vibes_DATA_DIR"));
        var app = MauiProgram.CreateMauiApp();
        var window = app.Services.GetRequiredService<IApplication>().CreateWindow(null);
        window.Created();

        // The web server the window starts handles the stop signals itself and then waits for Main to return.
        using var stopped = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => stopped.Set());
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => stopped.Set());
        stopped.Wait();
    }
}
