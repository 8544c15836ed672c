using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// A POST-only JSON endpoint bound to loopback and protected by a bearer token.
/// </summary>
public sealed class LoopbackJsonEndpoint : IAsyncDisposable
{
    private readonly string _path;
    private readonly int _maxBodyBytes;
    private readonly byte[] _token;
    private readonly Func<System.Text.Json.Nodes.JsonObject, CancellationToken, Task<LoopbackJsonResult>> _handler;
    private readonly ILogger _logger;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <param name="path">Request path to accept POSTs on, for example <c>/appcontrol/verify</c>.</param>
    /// <param name="token">Bearer token a caller must present (at least 32 characters).</param>
    /// <param name="handler">Handles a parsed JSON body and answers with an HTTP status and body.</param>
    /// <param name="logger">Diagnostic logging.</param>
    /// <param name="maxBodyBytes">Largest request body accepted.</param>
    public LoopbackJsonEndpoint(
        string path,
        string token,
        Func<System.Text.Json.Nodes.JsonObject, CancellationToken, Task<LoopbackJsonResult>> handler,
        ILogger logger,
        int maxBodyBytes = 256 * 1024)
    {
        // Length counts UTF-16 characters, so a 32-character token is at least 32 UTF-8 bytes once
        // encoded.
        if (string.IsNullOrWhiteSpace(token) || token.Length < 32)
        {
            throw new ArgumentException("A strong bearer token is required.", nameof(token));
        }

        if (string.IsNullOrEmpty(path) || path[0] != '/')
        {
            throw new ArgumentException("The route must start with '/'.", nameof(path));
        }

        if (maxBodyBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBodyBytes));
        }

        _path = path;
        // The token is kept as UTF-8 bytes so the comparison can work on bytes.
        _token = Encoding.UTF8.GetBytes(token);
        _handler = handler;
        _logger = logger;
        _maxBodyBytes = maxBodyBytes;
    }

    /// <summary>The local port actually bound. Valid after <see cref="Start"/>.</summary>
    public int Port { get; private set; }

    /// <summary>The URL a caller should POST to. Valid after <see cref="Start"/>.</summary>
    public string Url => $"http://127.0.0.1:{Port}{_path}";

    /// <summary>
    /// Binds to <c>127.0.0.1:<paramref name="port"/></c>; pass 0 to let the operating system
    /// pick a free port (the normal choice).
    /// </summary>
    public void Start(int port = 0)
    {
        // A second Start is a no-op; the first port and accept loop stay in place.
        if (_listener != null)
        {
            return;
        }

        TcpListener listener = new(IPAddress.Loopback, port);
        listener.Start();
        _listener = listener;
        // With port 0 the operating system picks the port, so Port is read back from the bound
        // endpoint rather than taken from the argument.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException exception)
            {
                _logger.LogDebug(exception, "Loopback endpoint accept failed");
                continue;
            }

            // Each connection runs on its own task so a slow client cannot stall accepting others;
            // CancellationToken.None lets the task start even during shutdown, and the loop inside
            // it sees ct.
            _ = Task.Run(() => ServeConnectionAsync(client, ct), CancellationToken.None);
        }
    }

    private async Task ServeConnectionAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (!ct.IsCancellationRequested)
                {
                    LoopbackHttpRequest? request;
                    try
                    {
                        request = await LoopbackHttpRequest.ReadAsync(stream, _maxBodyBytes, ct)
                            .ConfigureAwait(false);
                    }
                    catch (LoopbackRequestTooLargeException exception)
                    {
                        // An oversized body leaves the stream at an unknown position in the
                        // request, so the connection is closed after the 413 rather than reused.
                        await Json(LoopbackJsonResult.Fail(413, exception.Message))
                            .WriteAsync(stream, keepAlive: false, ct).ConfigureAwait(false);
                        return;
                    }

                    // A null request means the peer closed the connection between requests, so
                    // nothing is written back.
                    if (request == null)
                    {
                        return;
                    }

                    // Keep-alive is read before handling so the same value governs both the
                    // response header and whether the loop reads another request.
                    bool keepAlive = request.KeepAlive;
                    LoopbackHttpResponse response = await HandleAsync(request, ct).ConfigureAwait(false);
                    await response.WriteAsync(stream, keepAlive, ct).ConfigureAwait(false);
                    if (!keepAlive)
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
            catch (IOException)
            {
                // Peer went away.
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Loopback endpoint connection ended");
            }
        }
    }

    private async Task<LoopbackHttpResponse> HandleAsync(LoopbackHttpRequest request, CancellationToken ct)
    {
        // Host is checked first, before any other header or the route, so a request naming a
        // foreign host gets 421 whatever else it carries; the bound Port is passed so a host on
        // another local port fails too.
        if (!LoopbackAuthority.IsLoopbackHost(request.Header("host"), Port))
        {
            return Json(LoopbackJsonResult.Fail(421, "Misdirected request."));
        }

        string? origin = request.Header("origin");
        if (!string.IsNullOrEmpty(origin) && !LoopbackAuthority.IsLoopbackOrigin(origin, Port))
        {
            // No CORS headers are emitted at all, so a browser page cannot read the response.
            return Json(LoopbackJsonResult.Fail(403, "Cross-origin requests are not accepted."));
        }

        if (!string.Equals(request.Path, _path, StringComparison.Ordinal))
        {
            return Json(LoopbackJsonResult.Fail(404, "Not found."));
        }

        // The token is checked before the method, so without a valid bearer a caller learns only
        // that the route exists, not which methods it takes.
        if (!LoopbackAuthority.BearerMatches(request.Header("authorization"), _token))
        {
            // WWW-Authenticate is a constant, not derived from the request, so it cannot echo
            // anything a client sent.
            return LoopbackHttpResponse.Json(
                401,
                LoopbackJsonResult.Fail(401, "A valid bearer token is required.").Body,
                ("WWW-Authenticate", "Bearer"));
        }

        if (request.Method != "POST")
        {
            return LoopbackHttpResponse.Json(
                405,
                LoopbackJsonResult.Fail(405, "Method not allowed.").Body,
                ("Allow", "POST"));
        }

        string? contentType = request.Header("content-type");
        // A missing content type is allowed; a present one must start with application/json, which
        // also admits a charset parameter such as "application/json; charset=utf-8".
        if (contentType != null &&
            !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
        {
            return Json(LoopbackJsonResult.Fail(415, "Send application/json."));
        }

        System.Text.Json.Nodes.JsonObject? body;
        try
        {
            // A valid JSON value that is not an object, such as an array or a number, yields null
            // here and gets the same 400 as malformed JSON.
            body = System.Text.Json.Nodes.JsonNode.Parse(request.Body) as System.Text.Json.Nodes.JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            body = null;
        }

        if (body == null)
        {
            return Json(LoopbackJsonResult.Fail(400, "The body must be a JSON object."));
        }

        try
        {
            // The handler's own status and body pass through unchanged; only exceptions are mapped
            // here.
            return Json(await _handler(body, ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Loopback endpoint handler failed");

            // Argument and state errors carry an actionable message for the caller.
            // Everything else is an internal error, and the detail (a type name, a stack frame)
            // stays in the log rather than being reflected to the caller.
            return Json(LoopbackJsonResult.Fail(
                500,
                exception is ArgumentException or InvalidOperationException
                    ? exception.Message
                    : "The request failed."));
        }
    }

    private static LoopbackHttpResponse Json(LoopbackJsonResult result) =>
        LoopbackHttpResponse.Json(result.Status, result.Body);

    /// <summary>
    /// Stops listening and waits for the accept loop to wind down.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Disposing before Start, or a second time, does nothing, because _cts is null then.
        if (_cts == null)
        {
            return;
        }

        // Cancelling first makes the accept loop see cancellation, and stopping the listener ends
        // a pending accept, so the await below can finish.
        _cts.Cancel();
        try
        {
            _listener?.Stop();
        }
        catch (SocketException)
        {
        }

        if (_acceptLoop != null)
        {
            try
            {
                // Any exception from the loop is swallowed, so disposal never throws. Connection
                // tasks are not awaited and finish on their own once they see the token.
                await _acceptLoop.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        _cts.Dispose();
        _cts = null;
    }
}
