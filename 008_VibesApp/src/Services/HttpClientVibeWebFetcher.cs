using SydeTor.Vibes.Abstractions;

namespace Vibes.App.Services;

/// <summary>
/// Live <see cref="IVibeWebFetcher"/> backed by <see cref="HttpClient"/>. Supplies a polite
/// User-Agent and a bounded timeout, and never throws: transport failures surface as
/// <c>VibeWebResponse(0, …, false)</c>.
/// </summary>
public sealed class HttpClientVibeWebFetcher : IVibeWebFetcher
{
    // Shared, disposable-once client; HttpClient is thread-safe for concurrent requests.
    // Redirects are disabled so AllowRedirects=false is actually enforceable (contract).
    private static readonly HttpClient Client = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// The factory is never stored, so every request goes through the shared static client.
    /// </summary>
    public HttpClientVibeWebFetcher(IHttpClientFactory factory)
    {
        // Accepted for DI symmetry; the shared Client above is used directly.
    }

    public async Task<VibeWebResponse> GetAsync(
        string url,
        IDictionary<string, string>? headers = null,
        CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", "VibesApp/1.0 (+https://vibes.example)");
            // Caller headers are added after these, so a caller-supplied Accept or User-Agent is
            // appended rather than replacing the defaults.
            req.Headers.TryAddWithoutValidation("Accept", "application/json, text/csv, text/plain, */*");
            if (headers is not null)
                foreach (var kv in headers)
                    req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);

            using var resp = await Client.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new VibeWebResponse((int)resp.StatusCode, body, resp.IsSuccessStatusCode);
        }
        catch (Exception ex)
        {
            // Cancellation by ct is also caught here, so callers never see
            // OperationCanceledException.
            return new VibeWebResponse(0, ex.Message, false);
        }
    }
}
