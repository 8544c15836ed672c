using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Locates supported external agents using the rules of the operating system.  The
/// environment is captured as data so the same statement of where configuration lives
/// runs unchanged on every platform and in tests.
/// </summary>
public sealed class ExternalMcpClientLocator
{
    private const string ClaudeConfigFileName = "claude_desktop_config.json";
    private readonly ExternalMcpClientEnvironment _environment;

    public ExternalMcpClientLocator(ExternalMcpClientEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        _environment = environment;
    }

    public IReadOnlyList<ExternalMcpClientLocation> LocateAll()
        => ExternalMcpClients.All.Select(Locate).ToArray();

    public ExternalMcpClientLocation Locate(ExternalMcpClientDescriptor client)
    {
        ArgumentNullException.ThrowIfNull(client);

        // An Id with no case here gets no config path and is not installed, so the registrar
        // reports it as NotInstalled.
        var (installed, configPath) = client.Id switch
        {
            "claude-desktop" => LocateClaudeDesktop(),
            "cursor" => LocateCursor(),
            "codex-cli" => LocateCodex(),
            "swarmcode" => LocateSwarmCode(),
            _ => (false, (string?)null),
        };

        // A config file that exists counts as an install even when no application is detected.
        // This lets a leftover file still be inspected and edited.
        var configFound = configPath is not null && File.Exists(configPath);
        return new ExternalMcpClientLocation(client, installed || configFound, configPath, configFound);
    }

    /// <summary>Anthropic's desktop application keeps its configuration in one well-known place per platform.</summary>
    private (bool Installed, string? ConfigPath) LocateClaudeDesktop()
    {
        var home = _environment.HomeDirectory;

        switch (_environment.Platform)
        {
            case ExternalMcpClientPlatform.Windows:
                // Each directory supplied by the environment takes precedence. The home-relative
                // path is used only when it is null.
                var roaming = _environment.RoamingAppDataDirectory ?? Path.Combine(home, "AppData", "Roaming");
                var local = _environment.LocalAppDataDirectory ?? Path.Combine(home, "AppData", "Local");
                var conventional = Path.Combine(roaming, "Claude");

                // A packaged install writes to the package's private file system rather than to
                // roaming application data.  Both the conventional location and the package's
                // redirected one are checked; the package folder name varies, so it is discovered.
                var packages = SafeEnumerateDirectories(Path.Combine(local, "Packages"), "Claude_*");
                // Only package folders that actually contain the redirected Claude directory are
                // kept as config candidates.
                var packageConfigDirs = packages
                    .Select(package => Path.Combine(package, "LocalCache", "Roaming", "Claude"))
                    .Where(Directory.Exists)
                    .ToArray();

                // The first package directory that already holds the config file is preferred.
                // Failing that, the first existing package directory is used, and then the
                // conventional roaming one. This means a packaged install gets its file created
                // where the package will read it.
                var packageConfigDir = packageConfigDirs.FirstOrDefault(
                    dir => File.Exists(Path.Combine(dir, ClaudeConfigFileName)))
                    ?? packageConfigDirs.FirstOrDefault();

                // Any matching package folder counts as an install, even one without the
                // redirected directory.
                var installedWin = Directory.Exists(conventional)
                    || packages.Count > 0
                    || Directory.Exists(Path.Combine(local, "AnthropicClaude"));

                // A path is always returned whether or not the file exists. Connect creates the
                // file there.
                return (installedWin, Path.Combine(packageConfigDir ?? conventional, ClaudeConfigFileName));

            case ExternalMcpClientPlatform.MacOS:
                var macConfDir = Path.Combine(home, "Library", "Application Support", "Claude");
                var installedMac = Directory.Exists(macConfDir) || HasMacApplication("Claude.app");
                return (installedMac, Path.Combine(macConfDir, ClaudeConfigFileName));

            default:
                // Elsewhere the configuration lives under XDG_CONFIG_HOME.
                var xdg = _environment.XdgConfigDirectory ?? Path.Combine(home, ".config");
                var linuxConfDir = Path.Combine(xdg, "Claude");
                // On this platform only the config directory is checked, since no application
                // location is looked at.
                return (Directory.Exists(linuxConfDir), Path.Combine(linuxConfDir, ClaudeConfigFileName));
        }
    }

    /// <summary>
    /// Cursor keeps its configuration in a data directory under the home directory on every
    /// platform; the application itself is looked for where each platform installs it.
    /// </summary>
    private (bool Installed, string? ConfigPath) LocateCursor()
    {
        var home = _environment.HomeDirectory;
        var dataDir = Path.Combine(home, ".cursor");
        // The data directory settles installation on every platform. The application itself is
        // looked for only when that directory is missing, and only on Windows and macOS.
        var installed = Directory.Exists(dataDir);

        if (!installed)
        {
            if (_environment.Platform == ExternalMcpClientPlatform.Windows)
            {
                var local = _environment.LocalAppDataDirectory ?? Path.Combine(home, "AppData", "Local");
                installed = File.Exists(Path.Combine(local, "Programs", "cursor", "Cursor.exe"));
            }
            else if (_environment.Platform == ExternalMcpClientPlatform.MacOS)
            {
                installed = HasMacApplication("Cursor.app");
            }
        }

        // The config path sits in the data directory even when the install was detected only
        // through the application.
        return (installed, Path.Combine(dataDir, "mcp.json"));
    }

    private (bool Installed, string? ConfigPath) LocateCodex()
    {
        // A CodexHome from the environment replaces the default directory for both detection and
        // the config path.
        var home = _environment.CodexHome ?? Path.Combine(_environment.HomeDirectory, ".codex");
        return (Directory.Exists(home) || IsOnSearchPath("codex"), Path.Combine(home, "config.toml"));
    }

    /// <summary>
    /// Lanverel Code keeps its own registered servers in one JSON file in its data directory.
    /// </summary>
    private (bool Installed, string? ConfigPath) LocateSwarmCode()
    {
        var home = _environment.HomeDirectory;

        // SwarmCodeHome overrides the platform default entirely.
        var dir = _environment.SwarmCodeHome ?? _environment.Platform switch
        {
            ExternalMcpClientPlatform.Windows => Path.Combine(
                _environment.LocalAppDataDirectory ?? Path.Combine(home, "AppData", "Local"), "SwarmCode"),
            ExternalMcpClientPlatform.MacOS => Path.Combine(home, "Library", "Application Support", "SwarmCode"),
            _ => Path.Combine(_environment.XdgDataDirectory ?? Path.Combine(home, ".local", "share"), "SwarmCode"),
        };

        var installed = Directory.Exists(dir)
            || IsOnSearchPath("swarmcode")
            || (_environment.Platform == ExternalMcpClientPlatform.MacOS
                && (HasMacApplication("Lanverel Code.app") || HasMacApplication("SwarmCode.app")));

        return (installed, Path.Combine(dir, "mcp-servers.json"));
    }

    /// <summary>
    /// With no application directories this is always false.
    /// </summary>
    private bool HasMacApplication(string bundleName)
        => _environment.ApplicationDirectories.Any(
            directory => Directory.Exists(Path.Combine(directory, bundleName)));

    private bool IsOnSearchPath(string commandName)
    {
        // An empty or blank search path means no command can be found.
        if (string.IsNullOrWhiteSpace(_environment.SearchPath))
        {
            return false;
        }

        // Windows resolves an executable as name.exe, name.cmd and so on; other platforms
        // find it as the name alone.
        var isWindows = _environment.Platform == ExternalMcpClientPlatform.Windows;
        // When the environment gives no extension list, a default one is used. ".ps1" is always
        // added on Windows. For example, "codex" is tried as codex.COM, codex.EXE, codex.BAT,
        // codex.CMD and codex.ps1 in each directory.
        var extensions = isWindows
            ? (_environment.ExecutableExtensions ?? ".COM;.EXE;.BAT;.CMD")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Append(".ps1").ToArray()
            : new[] { string.Empty };

        foreach (var directory in _environment.SearchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                try
                {
                    // Entries are trimmed so that spaces around separators do not cause a miss.
                    if (File.Exists(Path.Combine(directory.Trim(), commandName + extension)))
                    {
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                    // A PATH entry with characters Path.Combine rejects is malformed, not missing.
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A missing or unreadable parent yields an empty list. ToArray forces the enumeration inside
    /// the try, so errors raised part way through are caught too.
    /// </summary>
    private static IReadOnlyList<string> SafeEnumerateDirectories(string parent, string pattern)
    {
        try
        {
            return Directory.Exists(parent)
                ? Directory.EnumerateDirectories(parent, pattern).ToArray()
                : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}
