using SydeTor.Services.Abstractions;

namespace Vibes.App.Services;

/// <summary>
/// <see cref="IServiceHttpClient"/> backed by a non-redirecting <see cref="HttpClient"/>. Any HTTP
/// status (including 3xx) is a <i>response</i>, not a failure; only transport/timeout problems
/// surface as a non-success (status 0).
/// </summary>
public sealed class HttpClientServiceClient : IServiceHttpClient
{
    /// <summary>
    /// Shared for the process lifetime so sockets are reused; with auto-redirect off, a 3xx comes
    /// back to the caller as an ordinary response.
    /// </summary>
    private static readonly HttpClient NoRedirectClient = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    private readonly IHttpClientFactory _factory;

    public HttpClientServiceClient(IHttpClientFactory factory)
    {
        _factory = factory;
    }

    public async Task<ServiceHttpResponse> SendAsync(ServiceHttpRequest request, CancellationToken ct = default)
    {
        try
        {
            // A factory client is created only when redirects are allowed; otherwise custom stays
            // null and the shared non-redirecting client is used, and the using disposes only the
            // factory client.
            using var custom = request.AllowRedirects ? _factory.CreateClient() : null;
            if (custom is not null) custom.Timeout = TimeSpan.FromSeconds(20);
            var client = custom ?? NoRedirectClient;

            // An unsupported method name or a malformed URL throws here and ends up as a status-0
            // response.
            using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
            msg.Headers.TryAddWithoutValidation("User-Agent", "VibesApp/1.0 (+https://vibes.example)");
            // A null or empty body sends no content at all; any other body is sent as UTF-8 JSON
            // unless the request's own content headers say otherwise.
            if (!string.IsNullOrEmpty(request.Body))
                msg.Content = new StringContent(request.Body, System.Text.Encoding.UTF8, "application/json");
            if (request.Headers is not null)
                foreach (var kv in request.Headers)
                    if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && msg.Content is not null)
                    {
                        if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) msg.Content.Headers.ContentType = null;
                        msg.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }

            using var resp = await client.SendAsync(msg, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new ServiceHttpResponse((int)resp.StatusCode, body, resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and transport errors all collapse to status 0 with the
            // exception message as the body.
            return new ServiceHttpResponse(0, ex.Message, false);
        }
    }
}
