using System;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// What SydeTor hosts for external clients to use: the name of the server and how it is
/// launched, or why it cannot be.
/// </summary>
public sealed record McpServerRegistration
{
    /// <summary>
    /// The constructor is private, so the factories below are the only way to build one. Each sets
    /// exactly one of Entry and UnavailableReason.
    /// </summary>
    private McpServerRegistration(string serverName, McpServerLaunchEntry? entry, string? unavailableReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ServerName = serverName;
        Entry = entry;
        UnavailableReason = unavailableReason;
    }

    /// <summary>The name under which external clients are asked to know the server.</summary>
    public string ServerName { get; }

    /// <summary>How an external client starts it; null when <see cref="UnavailableReason"/> is set.</summary>
    public McpServerLaunchEntry? Entry { get; }

    /// <summary>Why no entry can be offered, when one cannot; otherwise null.</summary>
    public string? UnavailableReason { get; }

    /// <summary>
    /// This depends only on Entry, which is null exactly when a reason was given.
    /// </summary>
    public bool IsAvailable => Entry is not null;

    /// <summary>A launch entry a client can be told to run.</summary>
    public static McpServerRegistration Available(string serverName, McpServerLaunchEntry entry)
    {
        // A null entry throws here instead of producing an unavailable registration without a
        // reason.
        ArgumentNullException.ThrowIfNull(entry);
        return new McpServerRegistration(serverName, entry, null);
    }

    /// <summary>A server an external client cannot be connected to by command line, for the stated reason.</summary>
    public static McpServerRegistration Unavailable(string serverName, string reason)
    {
        // A reason is required, so callers always have something to report through
        // ServerUnavailable.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new McpServerRegistration(serverName, null, reason);
    }
}
