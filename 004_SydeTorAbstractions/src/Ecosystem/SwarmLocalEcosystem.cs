/*
 * Inputs and results of SwarmProductFamily.ProbeLocalEcosystem: the environment the probes read
 * (platform, base directories, search path and a process-start lookup, each replaceable by tests)
 * and the per-companion status they report.
 */

namespace SydeTor.Abstractions.Ecosystem;

public enum SwarmHostPlatform
{
    Other,
    Windows,
    MacOS,
    Linux
}

/// <summary>Directories, search path and process lookup that the local probes read.</summary>
public sealed record SwarmLocalEnvironment
{
    public SwarmHostPlatform Platform { get; init; }
    public string HomeDirectory { get; init; } = "";
    public string? LocalAppDataDirectory { get; init; }
    public string? DocumentsDirectory { get; init; }
    public string? XdgDataDirectory { get; init; }
    public string? SearchPath { get; init; }
    public string? ExecutableExtensions { get; init; }
    public IReadOnlyList<string> MacApplicationDirectories { get; init; } = [];
    public string? AppControlDirectoryOverride { get; init; }
    public string? LanverelDbDirectoryOverride { get; init; }
    public string? SwarmCodeHomeOverride { get; init; }
    public string? SwarmSpanDataDirectoryOverride { get; init; }

    /// <summary>Start time of a process id, or null when it is not running; null uses the real process table.</summary>
    public Func<int, DateTimeOffset?>? GetProcessStartUtc { get; init; }

    /// <summary>The environment of this machine and process.</summary>
    public static SwarmLocalEnvironment FromCurrentProcess()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var platform = OperatingSystem.IsWindows() ? SwarmHostPlatform.Windows
            : OperatingSystem.IsMacOS() ? SwarmHostPlatform.MacOS
            : OperatingSystem.IsLinux() ? SwarmHostPlatform.Linux
            : SwarmHostPlatform.Other;
        return new SwarmLocalEnvironment
        {
            Platform = platform,
            HomeDirectory = home,
            LocalAppDataDirectory = NullIfBlank(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            DocumentsDirectory = NullIfBlank(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            XdgDataDirectory = NullIfBlank(Environment.GetEnvironmentVariable("XDG_DATA_HOME")),
            SearchPath = Environment.GetEnvironmentVariable("PATH"),
            ExecutableExtensions = NullIfBlank(Environment.GetEnvironmentVariable("PATHEXT")),
            MacApplicationDirectories = platform == SwarmHostPlatform.MacOS
                ? ["/Applications", Path.Combine(home, "Applications")]
                : [],
        };
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

/// <summary>What the probe found for one companion product.</summary>
public sealed record SwarmLocalCompanionStatus(
    string ProductId,
    bool IsInstalled,
    bool IsConnected,
    string StatusLabel,
    string Detail,
    string? AppControlVersion = null,
    string? ProfileId = null);

/// <summary>The three companions plus the MCP links found in the coding client's config.</summary>
public sealed record SwarmLocalEcosystemSnapshot(
    SwarmLocalCompanionStatus Lanverel,
    SwarmLocalCompanionStatus LanverelCode,
    SwarmLocalCompanionStatus SwarmSpan,
    bool LanverelMcpLinked,
    bool CrmMcpLinked);
