using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// A minimal Streamable HTTP MCP server (protocol revision 2025-06-18) for a host's own
/// tools—the tool-sharing counterpart to <see cref="LoopbackA2AServer"/>. Another host's
/// <c>McpClient</c> registers this endpoint to use the host's in-process tools as if they
/// were MCP tools.
///
/// <para>Transport: one POST per JSON-RPC message, answered with one
/// <c>application/json</c> body (or 202 for notifications) over a bounded keep-alive
/// HTTP/1.1 connection; the GET server-sent-event discovery stream is refused
/// (405 + Allow), which the 2025-06-18 spec explicitly permits. Scope: initialize, ping,
/// tools/list, tools/call, plus empty resources/list and prompts/list; listChanged is fixed
/// false and the GET stream is refused, per the server's fixed tool list. Loopback-only plus
/// a host/origin/bearer guard.</para>
///
/// <para>SECURITY: tools/call invokes the host's tools. Hand the bearer token for this
/// endpoint out only to callers trusted to use those tools.</para>
/// </summary>
public sealed class LoopbackMcpServer : IAsyncDisposable
{
    public const string ProtocolVersion = "2025-06-18";

    /// <summary>
    /// Thrown inside the dispatch switch and turned into -32601.
    /// </summary>
    private sealed class MethodNotFound : Exception;

    private static readonly string[] SupportedProtocolVersions =
    [
        "2025-06-18",
        "2025-03-26",
        "2024-11-05",
    ];

    // A JSON-RPC message is tens of KB; 8 MiB is far beyond any sane tool call but
    // keeps a confused peer from buffering unbounded memory.
    private const int MaxBodyBytes = 8 * 1024 * 1024;

    private readonly string _name;
    private readonly string _version;
    private readonly string? _instructions;
    private readonly Func<IReadOnlyList<LoopbackMcpTool>> _tools;
    private readonly ILogger _logger;
    private readonly byte[] _token;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    public LoopbackMcpServer(
        string name,
        string version,
        string token,
        Func<IReadOnlyList<LoopbackMcpTool>> tools,
        ILogger logger,
        string? instructions = null)
    {
        // NewToken yields 64 characters, well over this 32-character minimum.
        if (string.IsNullOrWhiteSpace(token) || token.Length < 32)
            throw new ArgumentException("A strong bearer token is required.", nameof(token));
        _name = name;
        _version = version;
        _instructions = instructions;
        _tools = tools;
        _logger = logger;
        _token = Encoding.UTF8.GetBytes(token);
    }

    public int Port { get; private set; }
    public string Url => $"http://127.0.0.1:{Port}/mcp";

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters.
    /// </summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public void Start(int preferredPort = 0)
    {
        // Once started, later calls do nothing and ignore preferredPort.
        if (_listener is not null) return;
        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, preferredPort);
            listener.Start();
        }
        catch (SocketException) when (preferredPort != 0)
        {
            // When the preferred port cannot be bound, an ephemeral port is taken. Callers must
            // read Port or Url after Start.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
        }
        _listener = listener;
        // Port is read from the bound endpoint, so a request for port 0 yields the OS-assigned
        // number. The Host and Origin checks compare against this value.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Stop or cancellation ends the loop. A failed single accept is logged and the loop
            // continues.
            try { client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException se) { _logger.LogDebug(se, "Loopback MCP accept failed"); continue; }
            // Each connection runs on its own unawaited task. Task.Run gets CancellationToken.None
            // so the task always starts, disposes its client and watches ct itself.
            _ = Task.Run(() => ServeConnectionAsync(client, ct), CancellationToken.None);
        }
    }

    private async Task ServeConnectionAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                while (!ct.IsCancellationRequested)
                {
                    LoopbackHttpRequest? request;
                    try { request = await LoopbackHttpRequest.ReadAsync(stream, MaxBodyBytes, ct).ConfigureAwait(false); }
                    catch (LoopbackRequestTooLargeException ex)
                    {
                        // After a 413 the connection is closed, not reused.
                        await LoopbackHttpResponse.Text(413, ex.Message).WriteAsync(stream, keepAlive: false, ct).ConfigureAwait(false);
                        return;
                    }
                    if (request is null) return; // clean close, or idle keep-alive expired
                    // keepAlive is taken from the request before handling, so the response is
                    // written under the same decision.
                    var keepAlive = request.KeepAlive;
                    var response = await HandleAsync(request, ct).ConfigureAwait(false);
                    await response.WriteAsync(stream, keepAlive, ct).ConfigureAwait(false);
                    // Without keep-alive, one request is served per connection.
                    if (!keepAlive) return;
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (Exception ex) { _logger.LogDebug(ex, "Loopback MCP connection ended"); }
        }
    }

    private async Task<LoopbackHttpResponse> HandleAsync(LoopbackHttpRequest request, CancellationToken ct)
    {
        // The Host must name loopback at this server's own Port. It is checked before the path and
        // the token, so a request under any other authority gets 421 whatever it asks for.
        if (!IsLoopbackAuthority(request.Header("host")))
            return LoopbackHttpResponse.Text(421, "Misdirected request.");
        var origin = request.Header("origin");
        // Non-browser clients usually send no Origin, so an absent one passes. A present Origin
        // must be loopback at this Port.
        if (!string.IsNullOrEmpty(origin) && !IsLoopbackOrigin(origin))
            return LoopbackHttpResponse.Text(403, "Cross-origin requests are not accepted.");
        if (!string.Equals(request.Path, "/mcp", StringComparison.Ordinal))
            return LoopbackHttpResponse.Text(404, "Not found.");
        if (!Authorized(request.Header("authorization")))
            return LoopbackHttpResponse.Text(401, "A valid bearer token is required.", ("WWW-Authenticate", "Bearer"));
        // No session state is kept, so ending a session has nothing to tear down.
        if (request.Method == "DELETE")
            return LoopbackHttpResponse.Empty(200);
        if (request.Method == "GET")
            return LoopbackHttpResponse.Text(405, "This server does not open a server-sent event stream.", ("Allow", "POST, DELETE"));
        if (request.Method != "POST")
            return LoopbackHttpResponse.Text(405, "Method not allowed.", ("Allow", "POST, DELETE"));

        JsonNode? document;
        try { document = JsonNode.Parse(request.Body); }
        catch (JsonException) { return LoopbackHttpResponse.Json(400, Error(null, -32700, "Parse error.")); }

        // A batch of requests elicits a batch of responses. All-notification input is a
        // 202, not an empty 200 — a JSON-RPC client must not parse an empty body as JSON.
        if (document is JsonArray batch)
        {
            var replies = new JsonArray();
            foreach (var item in batch)
            {
                // Batch entries that are not objects are skipped without an error entry.
                if (item is not JsonObject message) continue;
                var reply = await DispatchAsync(message, ct).ConfigureAwait(false);
                if (reply is not null) replies.Add(reply);
            }
            // For example, [request, notification] gives a one-element array with 200, and
            // [notification, notification] gives 202.
            return replies.Count == 0 ? LoopbackHttpResponse.Empty(202) : LoopbackHttpResponse.Json(200, replies);
        }
        if (document is not JsonObject singleMessage)
            return LoopbackHttpResponse.Json(400, Error(null, -32600, "Invalid request."));
        var response = await DispatchAsync(singleMessage, ct).ConfigureAwait(false);
        if (response is null) return LoopbackHttpResponse.Empty(202);

        // 2025-06-18 (SHOULD, not MUST): an HTTP server assigns a session id at initialize.
        // The id is an opaque identity value, not the bearer.
        if (singleMessage["method"] is JsonValue v && v.TryGetValue<string>(out var method) && method == "initialize")
            return LoopbackHttpResponse.Json(200, response, ("Mcp-Session-Id", Guid.NewGuid().ToString("N")));
        return LoopbackHttpResponse.Json(200, response);
    }

    private async Task<JsonNode?> DispatchAsync(JsonObject message, CancellationToken ct)
    {
        // A string or integer id is part of the request's identity and, for initialize, is
        // the peer's correlation state. Coercing a non-primitive id to null would silently
        // turn a malformed request into a notification, so echo it unchanged when present.
        var id = message["id"]?.DeepClone();
        // A method that is present but not a string is an invalid request if there is an id, and
        // is dropped silently if there is none.
        string? method = message["method"] is JsonValue m && m.TryGetValue<string>(out var s) ? s : null;
        if (method is null && message["method"] is not null)
            return id is null ? null : Error(id, -32600, "method must be a string.");
        if (method is null) return null;           // a response object, not a request: drop it
        // An explicit "id": null reads as a null node here, so it is treated as a notification and
        // gets no reply.
        if (id is null) return null;               // notification: no response
        // Missing or non-object params become an empty object, so handlers never see null.
        var parameters = message["params"] as JsonObject ?? [];
        try
        {
            JsonNode result = method switch
            {
                "initialize" => Initialize(parameters),
                "ping" => new JsonObject(),
                "tools/list" => ListTools(),
                "tools/call" => await CallToolAsync(parameters, ct).ConfigureAwait(false),
                "resources/list" => new JsonObject { ["resources"] = new JsonArray() },
                "prompts/list" => new JsonObject { ["prompts"] = new JsonArray() },
                _ => throw new MethodNotFound(),
            };
            return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }
        catch (OperationCanceledException) { throw; }
        catch (MethodNotFound) { return Error(id, -32601, "Method not found: " + method); }
        catch (ArgumentException ex) { return Error(id, -32602, ex.Message); }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or FormatException)
        {
            return Error(id, -32602, "Invalid params: " + ex.Message);
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged, and their detail never reaches the peer.
            _logger.LogWarning(ex, "Loopback MCP request {Method} failed", method);
            return Error(id, -32603, "Internal error.");
        }
    }

    private JsonObject Initialize(JsonObject parameters)
    {
        // Accept the client-proposed revision when it is one the transport can speak;
        // otherwise answer with the server's own revision.
        var requested = parameters["protocolVersion"]?.GetValue<string>();
        // A client proposing "2025-03-26" gets it echoed back. An unlisted revision, or none, gets
        // ProtocolVersion.
        var version = requested is not null && SupportedProtocolVersions.Contains(requested)
            ? requested : ProtocolVersion;
        var result = new JsonObject
        {
            ["protocolVersion"] = version,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
            ["serverInfo"] = new JsonObject { ["name"] = _name, ["version"] = _version },
        };
        if (!string.IsNullOrWhiteSpace(_instructions))
            result["instructions"] = _instructions;
        return result;
    }

    private JsonObject ListTools()
    {
        var tools = new JsonArray();
        // The tool list is fetched on every request, so it follows the host's current set.
        // CallToolAsync resolves names against a fresh fetch too.
        foreach (var tool in _tools())
        {
            tools.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["inputSchema"] = tool.InputSchema.DeepClone(),
                // readOnlyHint is always emitted; openWorldHint is always false because
                // these tools are local capabilities.
                ["annotations"] = new JsonObject
                {
                    ["readOnlyHint"] = tool.ReadOnly,
                    ["openWorldHint"] = false,
                },
            });
        }
        return new JsonObject { ["tools"] = tools };
    }

    private async Task<JsonObject> CallToolAsync(JsonObject parameters, CancellationToken ct)
    {
        var name = parameters["name"]?.GetValue<string>()
            ?? throw new ArgumentException("Tool name is required.");
        // Names match ordinally, so case matters.
        var tool = _tools().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal))
            ?? throw new ArgumentException("Unknown tool: " + name);
        var arguments = parameters["arguments"] as JsonObject ?? [];
        LoopbackMcpToolResult outcome;
        // The tool gets its own copy, so it cannot change the parsed request.
        try { outcome = await tool.Invoke(arguments.DeepClone().AsObject(), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Loopback MCP tool {Tool} failed", name);
            outcome = new LoopbackMcpToolResult(
                ex is InvalidOperationException or ArgumentException ? ex.Message : "The tool failed (" + ex.GetType().Name + ").",
                true);
        }
        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = outcome.Text }),
            ["isError"] = outcome.IsError,
        };
    }

    private bool Authorized(string? header) => LoopbackAuthority.BearerMatches(header, _token);

    private bool IsLoopbackAuthority(string? host) => LoopbackAuthority.IsLoopbackHost(host, Port);

    private bool IsLoopbackOrigin(string origin) => LoopbackAuthority.IsLoopbackOrigin(origin, Port);

    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    public async ValueTask DisposeAsync()
    {
        // A null source means the server was never started or is already disposed, so repeat calls
        // do nothing.
        if (_cts is null) return;
        _cts.Cancel();
        try { _listener?.Stop(); } catch (SocketException) { }
        // Only the accept loop is awaited. Connection tasks end through the cancelled token.
        if (_acceptLoop is not null) try { await _acceptLoop.ConfigureAwait(false); } catch { }
        _cts.Dispose();
        _cts = null;
    }
}
