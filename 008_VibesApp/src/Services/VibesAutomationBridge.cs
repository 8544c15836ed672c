/*
 * Serves a small HTTP/1.1 interface on the loopback address so local tools can read the embedded
 * web view's state, run script in it, fetch recent LLM usage records and capture it as a PNG.
 * Start binds the listener and launches an accept loop. Each connection is handled on its own
 * task, which parses one request line and its headers, reads any body and routes by method and
 * path. Work that touches the web view is sent to the UI thread through the dispatcher and awaited
 * through a completion source. DisposeAsync cancels the shared token and stops the listener, which
 * ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Streams;
using SydeTor.Abstractions.LlmRouting;

namespace Vibes.App.Services;

/// <summary>
/// Minimal localhost automation bridge for Vibes.
/// Used by diagnostics/testing tooling to snapshot live WebView state and visuals.
/// </summary>
internal sealed class VibesAutomationBridge : IAsyncDisposable
{
    private readonly WebView2 _webView;
    private readonly Microsoft.Maui.Dispatching.IDispatcher _dispatcher;
    /// <summary>
    /// One token is shared by the accept loop and the scheduling of per-client tasks; cancelling it
    /// in DisposeAsync ends accepting.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;

    public VibesAutomationBridge(WebView2 webView, Microsoft.Maui.Dispatching.IDispatcher dispatcher)
    {
        _webView = webView;
        _dispatcher = dispatcher;
    }

    public void Start(int port)
    {
        // A second Start call is ignored, so the port passed first stays in effect.
        if (_listener is not null) return;

        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        // The loop runs on the thread pool, so Start returns once the socket is bound; a port
        // already in use throws from Start itself.
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        if (_listener is null) return;

        // Cancellation or a stopped listener ends the loop; any other accept error is logged and
        // accepting continues.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                // Each client gets its own task, so a slow request does not hold up further
                // accepts.
                _ = Task.Run(() => HandleClientAsync(client), _cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                MauiProgram.LogToFile($"Vibes automation accept failed: {ex.Message}");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                await using var stream = client.GetStream();
                // leaveOpen leaves closing the network stream to its own await using declaration.
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 8192, leaveOpen: true);
                var requestLine = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(requestLine))
                {
                    return;
                }

                // The limit of 3 keeps the protocol version as one trailing piece; "GET
                // /status?x=1 HTTP/1.1" yields method GET and, once the query is cut off, path
                // /status.
                var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    await WriteTextAsync(stream, 400, "Bad Request", "Bad request");
                    return;
                }

                var method = parts[0].ToUpperInvariant();
                var path = parts[1].Split('?', 2)[0];

                var contentLength = 0;
                var hasOrigin = false;
                string? line;
                // Headers are read up to the blank line. Only Origin and a parsable Content-Length
                // are noted, and a later Content-Length replaces an earlier one.
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                {
                    var idx = line.IndexOf(':');
                    if (idx > 0 && string.Equals(line[..idx].Trim(), "Origin", StringComparison.OrdinalIgnoreCase))
                    {
                        hasOrigin = true;
                    }
                    if (idx > 0 && string.Equals(line[..idx], "Content-Length", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(line[(idx + 1)..].Trim(), out var parsedLength))
                    {
                        contentLength = parsedLength;
                    }
                }

                string body = string.Empty;
                // Content-Length counts bytes but the reader yields chars, so each chunk is
                // converted back to its UTF-8 byte count. For example, with length 3 and body
                // "aé", one read returns 2 chars worth 3 bytes and the loop stops. If the stream
                // ends early, the body is shorter.
                if (contentLength > 0)
                {
                    var buffer = new char[contentLength];
                    var read = 0;
                    var readBytes = 0;
                    while (readBytes < contentLength)
                    {
                        var n = await reader.ReadAsync(buffer, read, contentLength - read);
                        if (n == 0) break;
                        readBytes += Encoding.UTF8.GetByteCount(buffer, read, n);
                        read += n;
                    }
                    body = new string(buffer, 0, read);
                }

                // Routes match exactly: the method was upper-cased but the path was not, so
                // /Status falls through to 404.
                if (method == "GET" && path == "/status")
                {
                    await WriteJsonAsync(stream, await GetStatusAsync());
                    return;
                }

                if (method == "GET" && path == "/usage")
                {
                    await WriteJsonAsync(stream, await GetUsageAsync());
                    return;
                }

                if (method == "POST" && path == "/eval")
                {
                    // A request carrying any Origin header, as browsers add to cross-origin POSTs,
                    // is refused before any script runs. Requests without that header have their
                    // body executed as script.
                    if (hasOrigin)
                    {
                        await WriteTextAsync(stream, 403, "Forbidden", "Forbidden");
                        return;
                    }

                    // result is the JSON text WebView2 returns for the script's value, so it is
                    // serialized into the reply as a string rather than a nested object.
                    var result = await ExecuteScriptAsync(body);
                    await WriteJsonAsync(stream, new { ok = true, result });
                    return;
                }

                if (method == "GET" && path == "/screenshot")
                {
                    var png = await CapturePngAsync();
                    await WriteBytesAsync(stream, 200, "OK", "image/png", png);
                    return;
                }

                await WriteTextAsync(stream, 404, "Not Found", "Not found");
            }
            catch (Exception ex)
            {
                // The exception message goes back as a plain-text 500; if that write also fails,
                // the connection is simply closed.
                try
                {
                    await WriteTextAsync(client.GetStream(), 500, "Internal Server Error", ex.Message);
                }
                catch
                {
                    // ignore best-effort error reply
                }
            }
        }
    }

    /// <summary>
    /// ExecuteScriptAsync returns JSON-encoded strings, so the fallbacks are pre-quoted to keep
    /// both cases in the same shape, e.g. "\"uninitialized\"".
    /// </summary>
    private Task<object?> GetStatusAsync()
        => RunOnUiThreadAsync<object?>(async () =>
        {
            var core = _webView.CoreWebView2;
            var readyState = core is not null
                ? await core.ExecuteScriptAsync("document.readyState")
                : "\"uninitialized\"";
            var title = core is not null
                ? await core.ExecuteScriptAsync("document.title")
                : "\"\"";

            return new
            {
                hasCoreWebView2 = core is not null,
                source = _webView.Source?.ToString(),
                readyState,
                title
            };
        });

    /// <summary>
    /// Runs without the dispatcher. A missing provider or tracker yields available=false, and an
    /// exception is reported in error instead of failing the request; at most 25 records are
    /// requested.
    /// </summary>
    private static async Task<object?> GetUsageAsync()
    {
        try
        {
            var tracker = MauiProgram.GetServiceProvider()?.GetService<ILlmUsageTracker>();
            if (tracker is null)
            {
                return new { available = false, entries = Array.Empty<object>() };
            }

            var records = await tracker.GetRecentUsageAsync(limit: 25).ConfigureAwait(false);
            return new
            {
                available = true,
                entries = records.Select(r => new
                {
                    functionType = r.FunctionType,
                    provider = r.Provider,
                    model = r.Model,
                    success = r.WasSuccessful,
                    fallbackUsed = r.FallbackUsed,
                    responseTimeMs = r.ResponseTimeMs,
                    timestamp = r.RequestTimestamp
                }).ToArray()
            };
        }
        catch (Exception ex)
        {
            return new { available = false, error = ex.Message, entries = Array.Empty<object>() };
        }
    }

    private Task<string> ExecuteScriptAsync(string script)
        => RunOnUiThreadAsync(async () =>
        {
            var core = _webView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 is not initialized.");
            return await core.ExecuteScriptAsync(script);
        });

    private Task<byte[]> CapturePngAsync()
        => RunOnUiThreadAsync(async () =>
        {
            var core = _webView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 is not initialized.");
            // The preview is written into an in-memory stream, then read back in full from
            // position 0 into a buffer sized to the stream.
            using var stream = new InMemoryRandomAccessStream();
            await core.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
            stream.Seek(0);
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            var size = (uint)stream.Size;
            await reader.LoadAsync(size);
            var bytes = new byte[size];
            reader.ReadBytes(bytes);
            return bytes;
        });

    private Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> work)
    {
        // RunContinuationsAsynchronously stops the awaiting request code from resuming inline
        // inside SetResult on the UI thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Dispatch only queues the delegate; the completion source carries its result or exception
        // back to the caller.
        var dispatched = _dispatcher.Dispatch(async () =>
        {
            try
            {
                var result = await work();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        // When Dispatch reports it could not queue the work, the returned task faults at once
        // instead of never completing.
        if (!dispatched)
        {
            tcs.SetException(new InvalidOperationException("Could not dispatch to the Vibes UI thread."));
        }

        return tcs.Task;
    }

    private static Task WriteJsonAsync(Stream stream, object? payload)
    {
        var json = JsonSerializer.Serialize(payload);
        return WriteBytesAsync(stream, 200, "OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
    }

    private static Task WriteTextAsync(Stream stream, int statusCode, string statusText, string text)
        => WriteBytesAsync(stream, statusCode, statusText, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

    private static async Task WriteBytesAsync(Stream stream, int statusCode, string statusText, string contentType, byte[] bytes)
    {
        // Content-Length equals the body's byte count, and Connection: close tells the client the
        // connection ends after this reply. Access-Control-Allow-Origin: * lets browser pages read
        // the responses.
        var header =
            $"HTTP/1.1 {statusCode} {statusText}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {bytes.Length}\r\n" +
            "Connection: close\r\nAccess-Control-Allow-Origin: *\r\n\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headerBytes);
        await stream.WriteAsync(bytes);
    }

    /// <summary>
    /// Stopping the listener makes a pending accept throw, which ends the loop. Client tasks
    /// already running continue, because the token only governed their scheduling.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener?.Stop();
        _cts.Dispose();
        await Task.CompletedTask;
    }
}
