namespace SydeTor.Mcp.Models;

/// <summary>
/// Metadata describing an established MCP connection.
/// </summary>
public record McpConnectionInfo(
    Guid ConnectionId,
    string Name,
    string TransportType,
    bool IsConnected,
    DateTime? ConnectedAt,
    int ToolCount);
