/*
 * Connects once to a remote MCP server over streamable HTTP and relays its tools/list and
 * tools/call requests, optionally republishing them as a local MCP server through the handlers
 * that ServerOptions returns. ConnectAsync validates the endpoint, builds an HttpClientTransport
 * whose HttpClient refuses redirects and any request outside the endpoint's origin, and then
 * creates the McpClient. Each relayed result passes through a McpCredentialRedactor seeded with
 * the bearer token. Failures become fixed messages so provider text never reaches callers; only
 * cancellation propagates unchanged.
 */
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Net;
using System.Net.Http;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Connect-once HTTP MCP engine. It forwards the live inventory of the remote server rather
/// than a snapshot, and can serve it again through <see cref="ServerOptions"/>.
/// </summary>
public sealed class HttpMcpRelay : IAsyncDisposable
{
    readonly McpClient _client;
    readonly McpCredentialRedactor _credentials;

    HttpMcpRelay(McpClient client, string? bearer)
    {
        _client = client;
        // With a null bearer the redactor has nothing to remove, and Sanitize returns results as
        // they are.
        _credentials = new(bearer is null ? [] : [bearer]);
    }

    public static async Task<HttpMcpRelay> ConnectAsync(
        Uri endpoint, string? bearer, CancellationToken ct = default)
    {
        // Rejects relative URIs, schemes other than http and https, embedded user info and
        // fragments; for example, a URI carrying "user:pw@" fails on UserInfo. The message names
        // no part of the URI.
        if (!endpoint.IsAbsoluteUri || endpoint.Scheme is not ("http" or "https")
            || endpoint.UserInfo.Length > 0 || endpoint.Fragment.Length > 0)
        {
            throw new ArgumentException("Invalid HTTP MCP endpoint.");
        }
        // The bearer travels as an Authorization header on each request; disabling redirects and
        // adding OriginBoundHandler keep that header on the configured scheme and authority, and
        // ownsHttpClient hands the HttpClient's disposal to the transport.
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Name = "host-http-relay",
            Endpoint = endpoint,
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = bearer is null
                ? null : new Dictionary<string, string>
                {
                    ["Authorization"] = $"Bearer {bearer}"
                }
        }, new HttpClient(new OriginBoundHandler(endpoint) { InnerHandler = new HttpClientHandler { AllowAutoRedirect = false } }), ownsHttpClient: true);
        try
        {
            return new HttpMcpRelay(
                await McpClient.CreateAsync(transport, cancellationToken: ct)
                    .ConfigureAwait(false),
                bearer);
        }
        catch (OperationCanceledException)
        {
            // No relay exists yet to own the transport, so it is disposed here before rethrowing.
            await transport.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await transport.DisposeAsync().ConfigureAwait(false);
            // Public verification failures stay stable and credential-free; provider text
            // is never copied into an exception that hosts may render or log.
            var status = FindStatus(ex);
            var detail = status is { } value ? $"HTTP {(int)value} {value}" : ex.GetType().Name;
            throw new InvalidOperationException(
                $"HTTP MCP relay could not connect ({detail}).");
        }
    }

    static HttpStatusCode? FindStatus(Exception? ex)
    {
        for (; ex is not null; ex = ex.InnerException)
        {
            if (ex is HttpRequestException { StatusCode: { } status })
            {
                return status;
            }
        }
        return null;
    }

    public async ValueTask<ListToolsResult> ListToolsAsync(
        ListToolsRequestParams request, CancellationToken ct = default)
    {
        try
        {
            // A null request becomes default parameters, and the result is sanitized before it is
            // returned.
            return _credentials.Sanitize(await _client.SendRequestAsync<ListToolsRequestParams, ListToolsResult>(
                RequestMethods.ToolsList, request ?? new ListToolsRequestParams(),
                McpJsonUtilities.DefaultOptions, cancellationToken: ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // The original exception is dropped so its text cannot leak.
            throw new McpException("HTTP MCP relay could not list tools.");
        }
    }

    public async ValueTask<CallToolResult> CallToolAsync(
        CallToolRequestParams request, CancellationToken ct = default)
    {
        if (request is null) throw new McpException("Missing tool request.");
        try
        {
            return _credentials.Sanitize(await _client.SendRequestAsync<CallToolRequestParams, CallToolResult>(
                RequestMethods.ToolsCall, request, McpJsonUtilities.DefaultOptions,
                cancellationToken: ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Call failures come back as an error result rather than an exception, so the caller
            // sees a failed tool with fixed text.
            return new CallToolResult
            {
                IsError = true,
                Content = [new TextContentBlock { Text = "HTTP MCP relay tool call failed." }]
            };
        }
    }

    /// <summary>
    /// Advertises only the tools capability and routes both handlers back through this relay, so
    /// each served request reaches the remote server and is sanitized the same way.
    /// </summary>
    public McpServerOptions ServerOptions(string name) => new()
    {
        ServerInfo = new Implementation { Name = name, Version = "1.0.0" },
        Capabilities = new ServerCapabilities { Tools = new() },
        Handlers = new McpServerHandlers
        {
            ListToolsHandler = (request, ct) => ListToolsAsync(request.Params, ct),
            CallToolHandler = (request, ct) => CallToolAsync(request.Params, ct)
        }
    };

    public ValueTask DisposeAsync() => _client.DisposeAsync();

    /// <summary>
    /// Runs for every request the HttpClient sends and compares scheme and authority, meaning host
    /// and port, with the endpoint; the path may differ. A request to the same host over plain
    /// http, or on another port, is refused.
    /// </summary>
    sealed class OriginBoundHandler(Uri origin) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            var actual = request.RequestUri;
            if (actual is null || actual.Scheme != origin.Scheme
                || actual.Authority != origin.Authority || actual.UserInfo.Length > 0)
            {
                // Never emit the exception text: HttpClient/Uri verbs can include
                // the configured URI or provider redirect locations.
                throw new HttpRequestException(
                    "HTTP MCP relay attempted to leave its configured origin.");
            }
            return base.SendAsync(request, ct);
        }
    }
}
