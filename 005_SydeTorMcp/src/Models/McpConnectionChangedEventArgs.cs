using ModelContextProtocol.Client;

namespace SydeTor.Mcp.Models;

/// <summary>
/// Event data describing a change to an MCP connection.
/// </summary>
public sealed class McpConnectionChangedEventArgs(
    Guid connectionId, string name, McpConnectionChangeKind kind) : EventArgs
{
    /// <summary>
    /// Identifies the connection that changed; Name is the connection's name.
    /// </summary>
    public Guid ConnectionId { get; } = connectionId;
    public string Name { get; } = name;
    public McpConnectionChangeKind Kind { get; } = kind;
}
