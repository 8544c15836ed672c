/*
 * Contract for a manager that opens MCP server connections and returns a Guid, which every later
 * call (disconnect, tool listing, tool invocation) uses to select the connection;
 * GetConnectionsAsync lists what is open.
 */
using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Abstractions;

/// <summary>
/// Manages connections to MCP servers and provides tool discovery/invocation.
/// </summary>
public interface IMcpConnectorManager : IDisposable
{
    Task<Guid> ConnectAsync(McpConnectorOptions options, CancellationToken ct = default);
    Task DisconnectAsync(Guid connectionId, CancellationToken ct = default);
    Task<IReadOnlyList<McpConnectionInfo>> GetConnectionsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<McpToolInfo>> ListToolsAsync(Guid connectionId, CancellationToken ct = default);
    Task<McpToolResult> InvokeToolAsync(Guid connectionId, string toolName,
        IDictionary<string, object>? arguments = null, CancellationToken ct = default);
}
