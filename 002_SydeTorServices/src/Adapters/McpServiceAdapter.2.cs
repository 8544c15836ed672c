using SydeTor.Abstractions.Security;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Invokes an MCP <b>server's tool</b> — MCP-as-a-callable-service. The service config
/// names the connector + remote tool; an <see cref="IMcpToolInvoker"/> does the actual call. Inert
/// (Fail) when no invoker is registered or no tool is configured.
/// </summary>
public sealed class McpServiceAdapter : IServiceKindAdapter
{
    private readonly IMcpToolInvoker? _invoker;

    public McpServiceAdapter(IMcpToolInvoker? invoker = null) => _invoker = invoker;

    public ServiceKind Kind => ServiceKind.Mcp;

    public async Task<ServiceCallResult> InvokeAsync(ServiceDefinition s, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default)
    {
        // The configured tool passes the same execution-resource gate as the `command` tool.
        await ExecutionResourceBoundary.CheckUnclassifiedAsync("service.mcp", s.Name, ct);
        // Checked before the config, so a host without an invoker reports this even when no tool
        // is set.
        if (_invoker is null) return ServiceCallResult.Fail("MCP isn't configured in this host.");
        var r = s.Config;
        string? tool = r.GetValueOrDefault("tool");
        // A whitespace-only tool name counts as missing.
        if (string.IsNullOrWhiteSpace(tool))
            return ServiceCallResult.Fail("MCP service has no 'tool' configured.");
        // The connector falls back to the service's own name and the transport to stdio; command,
        // arguments and url stay null when unset.
        var target = new McpServiceTarget(
            ConnectorName: r.GetValueOrDefault("connectorName", s.Name),
            Transport: r.GetValueOrDefault("transport", "stdio"),
            Command: r.GetValueOrDefault("command"),
            Arguments: r.GetValueOrDefault("arguments"),
            Url: r.GetValueOrDefault("url"),
            ToolName: tool);
        return await _invoker.InvokeAsync(target, args, ct);
    }
}
