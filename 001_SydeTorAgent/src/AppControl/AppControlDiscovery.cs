/*
 * Works out a per-user directory where application processes publish control endpoints, and passes
 * publishing, token, withdrawal and lookup calls to a LoopbackDiscoveryDirectory over that
 * directory. AppControlEndpoint is the record those calls publish and return.
 */
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.AppControl;

public sealed record AppControlEndpoint(string App, string DisplayName, string Url, string Token, int ProcessId,
    string Profile, string Version, DateTimeOffset WrittenUtc)
{
    public DateTimeOffset? ProcessStartUtc { get; init; }
}

/// <summary>Local discovery for SydeTor-owned application processes. The token remains authoritative.</summary>
public static class AppControlDiscovery
{
    public static string Directory
    {
        get
        {
            // If the variable is unset or holds only whitespace, the path falls back to
            // SydeTor/app-control under the local application data folder.
            var configured = Environment.GetEnvironmentVariable("SYDETOR_APP_CONTROL_DIR");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeTor", "app-control")
                : configured;
        }
    }
    /// <summary>
    /// A new instance is built on each call, so every operation reads the environment variable
    /// again and nothing about the directory is cached.
    /// </summary>
    private static LoopbackDiscoveryDirectory Current => new(Directory);
    public static string PathFor(string app) => Current.PathFor(app);
    public static bool Publish(AppControlEndpoint endpoint) => Current.Publish(endpoint);
    public static string GetOrCreateToken(string app, Func<string> create) => Current.GetOrCreateToken(app, create);
    public static void Withdraw(string app, int processId) => Current.Withdraw(app, processId);
    public static AppControlEndpoint? Find(string app) => Current.Find(app);
    public static IReadOnlyList<AppControlEndpoint> List() => Current.List();
}
