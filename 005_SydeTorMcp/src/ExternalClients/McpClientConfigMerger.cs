/*
 * Defines the value types for describing and testing stdio MCP servers: a newline style for
 * generated config text, a launch entry holding a command with its arguments and environment, and
 * the options and result shape of a connection probe. The launch entry copies its inputs into new
 * read-only collections when it is built. It compares by ordinal value, so two entries built from
 * equal data are equal and hash alike. The probe records only carry data.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.IO.Enumeration;

namespace SydeTor.Mcp.ExternalClients;


/// <summary>
/// Carries the newline sequence used when writing config text.
/// </summary>
public sealed record McpClientConfigTextStyle(string NewLine)
{
    /// <summary>
    /// A bare line feed, regardless of the host platform.
    /// </summary>
    public static McpClientConfigTextStyle Default { get; } = new("\n");
}

/// <summary>
/// Describes how to launch a stdio MCP server.
/// </summary>
public sealed class McpServerLaunchEntry : IEquatable<McpServerLaunchEntry>
{
    /// <param name="command">Executable or launcher command.</param>
    /// <param name="arguments">Ordered command-line arguments.</param>
    /// <param name="environmentVariables">Environment variables required by the MCP server.</param>
    public McpServerLaunchEntry(
        string command,
        IEnumerable<string>? arguments = null,
        IEnumerable<KeyValuePair<string, string>>? environmentVariables = null)
    {
        // Null, empty or whitespace-only commands throw, so Command is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(command, nameof(command));
        Command = command;

        List<string> argumentList = new();
        // A null argument sequence gives an empty list, while a null element throws and is
        // reported against the arguments parameter.
        foreach (string argument in arguments ?? Array.Empty<string>())
        {
            ArgumentNullException.ThrowIfNull(argument, nameof(arguments));
            argumentList.Add(argument);
        }
        Arguments = argumentList.AsReadOnly();

        // The ordinal sorted dictionary keeps variable names in a fixed order, which GetHashCode
        // relies on. A duplicate name keeps its last value, and a null value is stored as an empty
        // string.
        SortedDictionary<string, string> environment = new(StringComparer.Ordinal);
        foreach ((string name, string value) in environmentVariables ?? Array.Empty<KeyValuePair<string, string>>())
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(environmentVariables));
            environment[name] = value ?? string.Empty;
        }
        EnvironmentVariables = environment;
    }

    public string Command { get; }
    public IReadOnlyList<string> Arguments { get; }
    public IReadOnlyDictionary<string, string> EnvironmentVariables { get; }

    public bool Equals(McpServerLaunchEntry? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        if (!string.Equals(Command, other.Command, StringComparison.Ordinal))
        {
            return false;
        }
        if (!Arguments.SequenceEqual(other.Arguments, StringComparer.Ordinal))
        {
            return false;
        }
        // Counts must match before the per-name lookup; otherwise an entry whose variables are a
        // subset of the other's would compare equal.
        if (EnvironmentVariables.Count != other.EnvironmentVariables.Count)
        {
            return false;
        }

        foreach ((string name, string value) in EnvironmentVariables)
        {
            if (!other.EnvironmentVariables.TryGetValue(name, out string? otherValue) ||
                !string.Equals(value, otherValue, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as McpServerLaunchEntry);

    /// <summary>
    /// Hashes the command, then each argument in order, then each name and value pair in ordinal
    /// sorted order, covering the same data Equals compares.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(Command, StringComparer.Ordinal);
        foreach (string argument in Arguments)
        {
            hash.Add(argument, StringComparer.Ordinal);
        }
        foreach ((string name, string value) in EnvironmentVariables)
        {
            hash.Add(name, StringComparer.Ordinal);
            hash.Add(value, StringComparer.Ordinal);
        }
        return hash.ToHashCode();
    }
}

/// <summary>
/// Probe outcome: server identity, tool count and sample names, exit code, the captured standard
/// error tail and the elapsed time.
/// </summary>
public sealed record McpConnectionProbeResult(
    bool Success,
    McpConnectionProbeFailure Failure,
    string Message,
    string? ServerName,
    string? ServerVersion,
    int ToolCount,
    IReadOnlyList<string> SampleToolNames,
    int? ExitCode,
    string? StandardErrorTail,
    TimeSpan Duration);

/// <summary>
/// Controls MCP stdio connection probing.
/// </summary>
public sealed record McpConnectionProbeOptions
{
    /// <summary>
    /// By default a probe waits thirty seconds and keeps up to eight sample tool names;
    /// WorkingDirectory and BaseEnvironment stay null unless set.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    public string? WorkingDirectory { get; init; }
    public string ProtocolVersion { get; init; } = "2025-11-25";
    public string ClientName { get; init; } = "sydetor-connection-test";
    public string ClientVersion { get; init; } = "1.0.0";
    public IReadOnlyDictionary<string, string>? BaseEnvironment { get; init; }
    public int MaximumSampleToolNames { get; init; } = 8;
}
