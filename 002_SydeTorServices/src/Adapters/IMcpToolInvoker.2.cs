/*
 * Invokes a tool on an MCP service target with named arguments and returns a call result.
 */
namespace SydeTor.Services.Adapters;

public interface IMcpToolInvoker
{
    Task<ServiceCallResult> InvokeAsync(
        McpServiceTarget target,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken ct = default);
}
