/*
 * Turns the tools of every connected MCP server into skills and caches the resulting list. Each
 * tool becomes one McpBridgedSkill holding its connection id, the tool description and the
 * connector manager. GetBridgedSkillsAsync serves the cache and calls RefreshAsync only when the
 * cache is empty, so while no tools are bridged every call asks the servers again. A server whose
 * listing fails is logged and left out, and the other servers still load.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Mcp.Abstractions;
using SydeTor.Skills.Abstractions;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Bridges MCP server tools into the SydeTor skill system,
/// allowing agents to discover and use MCP tools transparently.
/// </summary>
public class McpToolBridgeService : IMcpToolBridge
{
    private readonly IMcpConnectorManager _connectorManager;
    private readonly ILogger<McpToolBridgeService> _logger;
    /// <summary>
    /// Guards only reads and swaps of _cachedSkills. Lists are built outside the lock, so two
    /// refreshes can run together, and the last swap wins.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Each refresh assigns a new list and never changes it afterwards, so a list handed out
    /// earlier stays unchanged.
    /// </summary>
    private List<ISkill> _cachedSkills = [];

    public McpToolBridgeService(
        IMcpConnectorManager connectorManager,
        ILogger<McpToolBridgeService> logger)
    {
        _connectorManager = connectorManager;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ISkill>> GetBridgedSkillsAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // A non-empty cache is returned as the same List instance, typed as read-only.
            if (_cachedSkills.Count > 0)
                return _cachedSkills;
        }

        await RefreshAsync(ct);

        lock (_lock)
        {
            return _cachedSkills;
        }
    }

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var skills = new List<ISkill>();

        try
        {
            var connections = await _connectorManager.GetConnectionsAsync(ct);

            // Only connections marked as connected are bridged. Tools are listed live from each
            // server, not taken from the stored ToolCount.
            foreach (var connection in connections.Where(c => c.IsConnected))
            {
                try
                {
                    var tools = await _connectorManager.ListToolsAsync(connection.ConnectionId, ct);

                    foreach (var tool in tools)
                    {
                        var skill = new McpBridgedSkill(
                            connection.ConnectionId,
                            tool,
                            _connectorManager);
                        skills.Add(skill);
                    }

                    _logger.LogDebug(
                        "Bridged {Count} tools from MCP server '{Name}'",
                        tools.Count, connection.Name);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Once ct is cancelled, the filter lets the exception escape to the outer
                    // catch, which logs it and rethrows it. Otherwise that server adds no skills.
                    _logger.LogWarning(ex, "Failed to list tools from MCP server '{Name}'", connection.Name);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures from GetConnectionsAsync, and cancellations that escaped the inner catch,
            // are logged as errors and rethrown to the caller.
            _logger.LogError(ex, "Failed to refresh MCP tool bridge");
            throw;
        }

        // The cache is replaced only when the refresh completes; a top-level failure or
        // cancellation leaves the previous cache in place.
        lock (_lock)
        {
            _cachedSkills = skills;
        }

        _logger.LogInformation("MCP tool bridge refreshed: {Count} total bridged skills", skills.Count);
    }
}
