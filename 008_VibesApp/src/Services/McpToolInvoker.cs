/*
 * Runs a named tool on an MCP server described by a service target. It opens a connection through
 * the connector manager on first use and reuses the connection id afterwards. InvokeAsync gets the
 * id from EnsureConnectionAsync, forwards the arguments and maps the tool's error flag onto a
 * failed or successful result. Any exception becomes a failure result instead of propagating.
 */
using System.Collections.Concurrent;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;
using SydeTor.Services;
using SydeTor.Services.Adapters;

namespace Vibes.App.Services;

/// <summary>
/// Generic host implementation of <see cref="IMcpToolInvoker"/>: connects (or reuses) an MCP
/// server described by a service target's transport/command/url and invokes the named tool.
/// No per-service logic here — the adapters supply the shape; this just bridges the MCP layer.
/// </summary>
public sealed class McpToolInvoker : IMcpToolInvoker
{
    private readonly IMcpConnectorManager _manager;
    /// <summary>
    /// Connection ids keyed by transport, command, arguments and URL. Connector and tool names are
    /// not in the key, so targets sharing a server share one connection. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _connections = new();
    /// <summary>
    /// Serializes connects, so concurrent first calls for one server open a single connection.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    public McpToolInvoker(IMcpConnectorManager manager)
    {
        _manager = manager;
    }

    public async Task<ServiceCallResult> InvokeAsync(
        McpServiceTarget target,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken ct = default)
    {
        try
        {
            var connectionId = await EnsureConnectionAsync(target, ct).ConfigureAwait(false);
            var callArgs = args.ToDictionary(a => a.Key, a => a.Value);
            var response = await _manager.InvokeToolAsync(connectionId, target.ToolName, callArgs, ct).ConfigureAwait(false);
            return response.IsError ? ServiceCallResult.Fail(response.Content) : ServiceCallResult.Success(response.Content);
        }
        catch (Exception ex)
        {
            return ServiceCallResult.Fail("MCP call failed: " + ex.Message);
        }
    }

    private async Task<Guid> EnsureConnectionAsync(McpServiceTarget t, CancellationToken ct)
    {
        var sig = $"{t.Transport}|{t.Command}|{t.Arguments}|{t.Url}";
        if (_connections.TryGetValue(sig, out var existing))
            return existing;

        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate because another caller may have connected while this one
            // waited.
            if (_connections.TryGetValue(sig, out existing)) // double-checked
                return existing;

            // Arguments are split on spaces only: "-y server --port 1" becomes four arguments, and
            // a blank string passes null.
            var options = new McpConnectorOptions
            {
                Name = t.ConnectorName,
                TransportType = t.Transport,
                Command = t.Command,
                Arguments = string.IsNullOrWhiteSpace(t.Arguments) ? null : t.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                Url = t.Url,
            };
            var id = await _manager.ConnectAsync(options, ct).ConfigureAwait(false);
            _connections[sig] = id;
            return id;
        }
        finally
        {
            _connectGate.Release();
        }
    }
}
