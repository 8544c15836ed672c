/*
 * Resolves an OAuth client ID that is an HTTPS URL into its client metadata document. ResolveAsync
 * checks the URL against OAuthClientIdPolicy and the optional host allow-list, then fetches
 * through FetchAsync. The parsed document is cached per URL for five minutes and validated against
 * the redirect URI on every call. FetchAsync asks for named HttpClients by name, so AddHttpClients
 * must register both at startup; their handlers come from PublicNetworkAddress with redirects
 * turned off. Policy, host and document failures come back as an error string in the returned
 * tuple.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.Networking;
using SydeTor.Abstractions.OAuth;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SydeTor.Mcp.OAuth;

/// <summary>
/// Resolves HTTPS client ID Metadata Document URLs through a guarded handler
/// that does not follow redirects.
/// </summary>
public sealed class RemoteOAuthClientResolver(
    IHttpClientFactory httpClientFactory,
    IMemoryCache cache,
    IOptionsMonitor<RemoteOAuthClientOptions> options,
    ILogger<RemoteOAuthClientResolver> logger)
{
    /// <summary>Strict client; prevents redirects into private address space.</summary>
    public const string HttpClientName = "remote-oauth-client-metadata";

    /// <summary>
    /// 8 KiB (8192 bytes); FetchAsync rejects any larger body, whether Content-Length declares it
    /// or the read finds it.
    /// </summary>
    private const int MaxDocumentBytes = 8 * 1024;
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns an error without fetching for an unapproved assistant host. Returns a validation error
    /// for a malformed or mismatched document.
    /// </summary>
    public async Task<(RemoteOAuthClient? Client, string? Error)> ResolveAsync(
        string clientId, string? redirectUri, CancellationToken cancellationToken)
    {
        // The options are read once, so the checks and the fetch below share one snapshot even if
        // the monitored options change during the call.
        var setOptions = options.CurrentValue;
        var validationError = OAuthClientIdPolicy.ValidateClientIdUrl(
            clientId, setOptions.AllowLoopbackClients, out var url);
        if (validationError is not null)
            return (null, validationError);
        // An empty allow-list admits any host that passed the URL policy; otherwise the host must
        // match an entry, ignoring case.
        if (setOptions.AllowedClientHosts.Length > 0 &&
            !setOptions.AllowedClientHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase))
            return (null, $"{url.Host} is not an approved assistant for this data source.");

        // Keyed by the exact URL text, so two spellings of one URL get separate entries; each
        // entry expires five minutes after it is created.
        var document = await cache.GetOrCreateAsync(
            "oauth-cimd:" + url.OriginalString,
            async entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = CacheLifetime;
                return await FetchAsync(url, setOptions.AllowLoopbackClients, cancellationToken);
            });
        var documentError = OAuthClientIdPolicy.ValidateDocument(url, document, redirectUri);
        if (documentError is not null)
        {
            // Drops the rejected entry so the next call fetches again instead of reusing it for up
            // to five minutes.
            cache.Remove("oauth-cimd:" + url.OriginalString);
            return (null, documentError);
        }
        return (new RemoteOAuthClient(url, document!), null);
    }

    /// <summary>
    /// Bounded GET for a client ID Metadata Document. Response size capped before parsing.
    /// </summary>
    private async Task<OAuthClientIdDocument?> FetchAsync(
        Uri url, bool allowLoopback, CancellationToken cancellationToken)
    {
        try
        {
            // The loopback-permitting client is chosen only when options allow loopback clients;
            // both names must match those registered in AddHttpClients.
            var http = httpClientFactory.CreateClient(allowLoopback ? HttpClientName + ":loopback" : HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("application/json");
            // ResponseHeadersRead returns before the body is buffered, so the size checks below
            // run before the whole body is read.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A missing Content-Length compares as false here, so the bounded read below enforces
            // the limit instead.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxDocumentBytes)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The one spare byte shows a body is too large without reading all of it: a
            // 10,000-byte body fills all 8193 bytes, read becomes 8193, which exceeds 8192, and
            // null is returned.
            var buffer = new byte[MaxDocumentBytes + 1];
            var read = 0;
            // ReadAsync may return fewer bytes than asked for, so the loop repeats until the
            // buffer is full or the stream ends.
            for (int bytesRead; read < buffer.Length &&
                (bytesRead = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken)) > 0; read += bytesRead)
            {
            }
            if (read > MaxDocumentBytes)
                return null;
            return OAuthClientIdDocument.Parse(Encoding.UTF8.GetString(buffer, 0, read));
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network, timeout and I/O failures are logged and become a null document; other
            // exception types reach the caller.
            logger.LogInformation(exception, "Client metadata document {Url} could not be fetched.", url);
            return null;
        }
    }

    /// <summary>Registers the redirect-rejecting clients used to fetch client metadata documents.</summary>
    /// <param name="services">Service collection receiving the named clients and handlers.</param>
    public static void AddHttpClients(IServiceCollection services)
    {
        // Both clients have a five-second timeout and differ only in whether their handler admits
        // loopback addresses.
        services.AddHttpClient(HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(5))
            .ConfigurePrimaryHttpMessageHandler(() => CreateHandler(allowLoopback: false));
        services.AddHttpClient(HttpClientName + ":loopback", c => c.Timeout = TimeSpan.FromSeconds(5))
            .ConfigurePrimaryHttpMessageHandler(() => CreateHandler(allowLoopback: true));
    }

    private static SocketsHttpHandler CreateHandler(bool allowLoopback) =>
        PublicNetworkAddress.CreateGuardedHandler(allowLoopback, allowRedirects: false);

    /// <summary>Indicates whether an address is treated as public.</summary>
    /// <param name="address">Address to classify.</param>
    public static bool IsPublic(IPAddress address) => PublicNetworkAddress.IsPublic(address);
}
