using SydeTor.Abstractions.Security;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Invokes an MCP service by routing to the host's MCP tools. The tool invoker is an
/// optional seam supplied by the composition root; absent, MCP services fail with a
/// configuration message instead of inventing a parallel MCP client.
/// </summary>
public sealed class McpServiceAdapter(IMcpToolInvoker? invoker = null) : IServiceKindAdapter
{
    private readonly IMcpToolInvoker? _invoker = invoker;
    public ServiceKind Kind => ServiceKind.Mcp;
    public async Task<ServiceCallResult> InvokeAsync(
        ServiceDefinition s,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken ct = default)
    {
        // A service's config tool is exactly as dangerous as the tool it names — the
        // same white-box gate that protects the `command` tool must answer here too.
        await ExecutionResourceBoundary.CheckUnclassifiedAsync("service.mcp", s.Name, ct);
        // This check sits after the boundary gate, so a host without an invoker still runs the
        // same check before it fails.
        if (_invoker is null)
        {
            return ServiceCallResult.Fail("MCP isn't configured in this host.");
        }
        var c = s.Config;
        var toolName = c.GetValueOrDefault("tool");
        // A whitespace-only tool name counts as missing. No other config key is required.
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return ServiceCallResult.Fail("MCP service has no 'tool' configured.");
        }
        // A missing connectorName falls back to the service's own name, and a missing transport
        // falls back to "stdio". Command, arguments and url pass through as looked up.
        var target = new McpServiceTarget(
            c.GetValueOrDefault("connectorName", s.Name),
            c.GetValueOrDefault("transport", "stdio"),
            c.GetValueOrDefault("command"),
            c.GetValueOrDefault("arguments"),
            c.GetValueOrDefault("url"),
            toolName);
        // The invoker's result is returned unchanged, and the caller's arguments go through
        // untouched.
        return await _invoker.InvokeAsync(target, args, ct);
    }
}
