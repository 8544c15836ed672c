namespace Vibes.App;

/// <summary>
/// The process entry: builds the app, opens its window (App.CreateWindow, then the window's Created event, which runs
/// App.InitializeAsync) and keeps the process running until it is stopped.
/// </summary>
public static class Program
{
    public static void Main()
    {
        var app = MauiProgram.CreateMauiApp();
        var window = app.Services.GetRequiredService<IApplication>().CreateWindow(null);
        window.Created();
        Thread.Sleep(Timeout.Infinite);
    }
}
