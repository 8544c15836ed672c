using ModelContextProtocol.Protocol;

namespace SydeTor.Mcp.Models;

/// <summary>UI projection of MCP tool annotations.</summary>
public sealed record McpToolAnnotationsInfo(
    string? Title = null,
    bool? ReadOnlyHint = null,
    bool? DestructiveHint = null,
    bool? IdempotentHint = null,
    bool? OpenWorldHint = null);
