/*
 * Sends service-tool HTTP requests and turns each outcome, including thrown exceptions, into a
 * ServiceHttpResponse. SendAsync picks the client: requests that disallow redirects share one
 * static client whose handler never follows them, while others get a fresh factory client per
 * call. Both paths go through SendCoreAsync, which builds the message, adds headers, sends, and
 * reads the body as text. Any failure yields status 0, the exception message and success false.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Http;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Http;

/// <summary>Outbound HTTP for service tools via <see cref="IHttpClientFactory"/>. Automatic redirects are disabled unless the request allows them.</summary>
public sealed class DefaultServiceHttpClient : IServiceHttpClient
{
    private readonly IHttpClientFactory _factory;
    private readonly string _userAgent;

    /// <summary>Shared client for requests with automatic redirects disabled.</summary>
    private static readonly HttpClient NoRedirectClient = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    public DefaultServiceHttpClient(IHttpClientFactory factory, string userAgent = "SydeTor.Services/1.0")
    {
        _factory = factory;
        _userAgent = userAgent;
    }

    public async Task<ServiceHttpResponse> SendAsync(ServiceHttpRequest request, CancellationToken ct = default)
    {
        // No-redirect requests: use the shared client.
        if (!request.AllowRedirects)
            return await SendCoreAsync(NoRedirectClient, request, ct).ConfigureAwait(false);

        // Redirect-allowed path: fresh client from the factory per request.
        try
        {
            using var client = _factory.CreateClient();
            // Same 20-second limit as the shared no-redirect client, so both paths time out alike.
            client.Timeout = TimeSpan.FromSeconds(20);
            return await SendCoreAsync(client, request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { return new ServiceHttpResponse(0, ex.Message, false); }
    }

    private async Task<ServiceHttpResponse> SendCoreAsync(HttpClient client, ServiceHttpRequest request, CancellationToken ct)
    {
        try
        {
            using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
            msg.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
            // An empty or null body sends no content, so content headers have nowhere to go below.
            if (!string.IsNullOrEmpty(request.Body))
                msg.Content = new StringContent(request.Body, Encoding.UTF8, "application/json");
            if (request.Headers is not null)
                foreach (var h in request.Headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content is not null)
                    {
                        // Clears the default application/json so the caller's value replaces it
                        // instead of adding a second one.
                        if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) msg.Content.Headers.ContentType = null;
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
            using var resp = await client.SendAsync(msg, ct).ConfigureAwait(false);
            // The body is read for every status, so error bodies reach the caller too.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new ServiceHttpResponse((int)resp.StatusCode, body, resp.IsSuccessStatusCode);
        }
        catch (Exception ex) { return new ServiceHttpResponse(0, ex.Message, false); }
    }
}
