using System.Collections.Generic;

namespace SydeTor.Mcp.Models;

/// <summary>
/// Configuration options for establishing an MCP connection.
/// </summary>
public class McpConnectorOptions
{
    /// <summary>Human-readable name for this external tool provider.</summary>
    public required string Name { get; init; }

    /// <summary>Transport protocol: "stdio" or "http".</summary>
    public required string TransportType { get; init; }

    /// <summary>For stdio: the command to execute (e.g., "npx").</summary>
    public string? Command { get; init; }

    /// <summary>For stdio: command-line arguments.</summary>
    public string[]? Arguments { get; init; }

    /// <summary>For stdio: optional working directory.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>For stdio: optional environment variables.</summary>
    public Dictionary<string, string>? EnvironmentVariables { get; init; }

    /// <summary>For HTTP/SSE/streamable-http: base URL of the MCP server.</summary>
    public string? Url { get; init; }

    /// <summary>For HTTP: optional API key for authentication.</summary>
    public string? ApiKey { get; init; }

    /// <summary>For HTTP: optional extra HTTP headers.</summary>
    public Dictionary<string, string>? Headers { get; init; }

    /// <summary>Limit on one tools/list or tools/call request; zero or less means no limit.</summary>
    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(60);
}
