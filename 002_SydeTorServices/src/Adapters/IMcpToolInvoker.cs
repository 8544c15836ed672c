namespace SydeTor.Services.Adapters;

/// <summary>
/// Invokes an MCP tool on behalf of a service (not the MCP Connectors, which are
/// the user-facing capability catalog this surface must not hijack).
/// </summary>
public interface IMcpToolInvoker
{
    /// <summary>
    /// The adapter passes the caller's argument map here unchanged, together with the resolved
    /// target.
    /// </summary>
    Task<ServiceCallResult> InvokeAsync(McpServiceTarget target, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default);
}
