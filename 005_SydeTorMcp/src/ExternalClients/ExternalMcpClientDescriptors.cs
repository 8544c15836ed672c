namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// One external agent whose MCP settings can be located and edited.
/// </summary>
/// <param name="Id">Stable identifier the locator dispatches on.</param>
/// <param name="DisplayName">Name shown to the user.</param>
/// <param name="ConfigKind">Syntax of the client's settings file.</param>
public sealed record ExternalMcpClientDescriptor(string Id, string DisplayName, ExternalMcpClientConfigKind ConfigKind);

/// <summary>
/// The external agents the locator knows.
/// </summary>
public static class ExternalMcpClients
{
    public static readonly ExternalMcpClientDescriptor ClaudeDesktop =
        new("claude-desktop", "Claude Desktop", ExternalMcpClientConfigKind.JsonMcpServers);

    public static readonly ExternalMcpClientDescriptor Cursor =
        new("cursor", "Cursor", ExternalMcpClientConfigKind.JsonMcpServers);

    public static readonly ExternalMcpClientDescriptor CodexCli =
        new("codex-cli", "Codex CLI", ExternalMcpClientConfigKind.CodexToml);

    public static readonly ExternalMcpClientDescriptor SwarmCode =
        new("swarmcode", "SwarmCode", ExternalMcpClientConfigKind.JsonMcpServers);

    public static IReadOnlyList<ExternalMcpClientDescriptor> All { get; } = [ClaudeDesktop, Cursor, CodexCli, SwarmCode];
}

/// <summary>
/// Where a client keeps its settings and whether it looks installed.
/// </summary>
/// <param name="Client">The client located.</param>
/// <param name="IsInstalled">Whether the client, or a settings file of it, was found.</param>
/// <param name="ConfigPath">Where its settings file is or would be created; null when unknown.</param>
/// <param name="ConfigFound">Whether that settings file exists.</param>
public sealed record ExternalMcpClientLocation(
    ExternalMcpClientDescriptor Client,
    bool IsInstalled,
    string? ConfigPath,
    bool ConfigFound);

/// <summary>
/// The parts of the operating environment the locator reads, captured as data. A null directory
/// falls back to the platform's home-relative default.
/// </summary>
public sealed record ExternalMcpClientEnvironment
{
    public required ExternalMcpClientPlatform Platform { get; init; }

    public required string HomeDirectory { get; init; }

    public string? RoamingAppDataDirectory { get; init; }

    public string? LocalAppDataDirectory { get; init; }

    public string? XdgConfigDirectory { get; init; }

    public string? XdgDataDirectory { get; init; }

    /// <summary>Overrides the Codex home directory (<c>~/.codex</c>).</summary>
    public string? CodexHome { get; init; }

    /// <summary>Overrides the SwarmCode data directory.</summary>
    public string? SwarmCodeHome { get; init; }

    /// <summary>Directories where macOS application bundles are looked for.</summary>
    public IReadOnlyList<string> ApplicationDirectories { get; init; } = [];

    /// <summary>The PATH to look commands up in.</summary>
    public string? SearchPath { get; init; }

    /// <summary>PATHEXT on Windows.</summary>
    public string? ExecutableExtensions { get; init; }
}
