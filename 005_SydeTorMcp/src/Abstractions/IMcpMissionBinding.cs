using SydeTor.Abstractions.Security;
using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Abstractions;

/// <summary>
/// Converts a connector tool invocation into the generic resource actions that the runtime can
/// enforce. Keeping this outside the connector keeps MCP transport free of any application policy.
/// </summary>
public interface IMcpMissionBinding
{
    /// <summary>
    /// Returns the resource actions the runtime must enforce for one call; the transport applies no
    /// policy of its own.
    /// </summary>
    IReadOnlyList<ExecutionResourceAction> Resolve(
        McpConnectorOptions connector, string tool, IReadOnlyDictionary<string, object?> arguments);
}
