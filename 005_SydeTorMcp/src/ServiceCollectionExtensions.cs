using Microsoft.Extensions.DependencyInjection;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Core;

namespace SydeTor.Mcp;

/// <summary>
/// DI extensions for SydeTor.Mcp.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Register MCP connector manager and tool bridge in the DI container.
    /// </summary>
    public static IServiceCollection AddSydeTorMcp(this IServiceCollection services)
    {
        // Both services are singletons, so every consumer shares one connector manager and its
        // connections for the container's lifetime.
        services.AddSingleton<IMcpConnectorManager, McpConnectorManager>();
        services.AddSingleton<IMcpToolBridge, McpToolBridgeService>();
        return services;
    }
}
