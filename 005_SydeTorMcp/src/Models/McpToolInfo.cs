namespace SydeTor.Mcp.Models;

/// <summary>
/// Metadata about a tool discovered from an MCP server.
/// </summary>
public record McpToolInfo(
    string Name,
    string Description,
    string InputSchemaJson,
    McpToolAnnotationsInfo? Annotations = null);

/// <summary>
/// Result of invoking a tool on an MCP server.
/// </summary>
public record McpToolResult(
    bool IsError,
    string Content);
