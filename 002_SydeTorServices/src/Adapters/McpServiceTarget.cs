namespace SydeTor.Services.Adapters;

/// <summary>
/// The MCP call an MCP-kind service resolves its config to — the connector it runs on and the remote
/// tool to call. The host's <see cref="IMcpToolInvoker"/> carries out the call.
/// </summary>
public sealed record McpServiceTarget(string ConnectorName, string Transport, string? Command, string? Arguments, string? Url, string ToolName);
