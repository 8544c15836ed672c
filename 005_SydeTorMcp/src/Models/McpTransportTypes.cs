namespace SydeTor.Mcp.Models;

/// <summary>
/// Constants and helpers for MCP transport type strings accepted by the connector.
/// </summary>
public static class McpTransportTypes
{
    /// <summary>Standard input/output transport — spawns a child process.</summary>
    public const string Stdio = "stdio";

    /// <summary>Generic HTTP transport alias (optionally SSE-capable).</summary>
    public const string Http = "http";

    /// <summary>Server-Sent Events transport (legacy MCP HTTP transport).</summary>
    public const string Sse = "sse";

    /// <summary>Streamable HTTP transport (newer MCP protocol over plain HTTP).</summary>
    public const string StreamableHttp = "streamable-http";

    /// <summary>
    /// Comma-separated human-readable list of all accepted transport type strings.
    /// Use this when generating validation/error messages.
    /// </summary>
    public const string SupportedList = $"'{Stdio}', '{Http}', '{Sse}', '{StreamableHttp}'";

    /// <summary>Returns <c>true</c> when the provided type resolves to the stdio transport.</summary>
    public static bool IsStdio(string? transportType) =>
        string.Equals(transportType?.Trim(), Stdio, StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns <c>true</c> when the provided type resolves to an HTTP-based transport.</summary>
    public static bool IsHttp(string? transportType)
    {
        // Trimming plus case-insensitive matching lets " HTTP " or "Sse" match; null never
        // matches, so null is neither stdio nor HTTP.
        var trimmed = transportType?.Trim();
        // "sse", "streamable-http" and "streamablehttp" all count as HTTP here, so callers that
        // branch only on IsHttp treat them the same.
        return string.Equals(trimmed, Http, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, Sse, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, StreamableHttp, StringComparison.OrdinalIgnoreCase)
            // Accept the hyphenless spelling as well
            || string.Equals(trimmed, "streamablehttp", StringComparison.OrdinalIgnoreCase);
    }
}
