using SydeTor.Skills.Abstractions;

namespace SydeTor.Mcp.Abstractions;

/// <summary>
/// Bridges MCP server tools into the SydeTor skill system,
/// allowing agents to transparently discover and use MCP tools.
/// </summary>
public interface IMcpToolBridge
{
    /// <summary>
    /// Gets all available MCP tools as SydeTor skills.
    /// </summary>
    Task<IReadOnlyList<ISkill>> GetBridgedSkillsAsync(CancellationToken ct = default);

    /// <summary>
    /// Refreshes the bridged skill list from all connected MCP servers.
    /// </summary>
    Task RefreshAsync(CancellationToken ct = default);
}
