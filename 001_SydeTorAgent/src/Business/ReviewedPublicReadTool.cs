/*
 * ReviewedPublicReadPolicy holds up to 64 exact HTTPS URIs and admits a request only if it passes
 * strict shape checks and matches one of them. ReviewedPublicReadHandler sits in an HttpClient
 * pipeline and admits only bare GETs to a listed URI. It rebuilds the request, sends it through
 * the inner transport with a 30-second limit, refuses redirects, and replaces the body with a
 * buffered copy of at most 1 MiB. PhysicalTransport builds that inner handler with cookies,
 * credentials and decompression turned off.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.Networking;

namespace SydeTor.Agent.Business;

/// <summary>Immutable absolute-resource registry. This is NOT a domain/URL-prefix permission.</summary>
public sealed class ReviewedPublicReadPolicy
{
    /// <summary>
    /// Holds AbsoluteUri strings, compared ordinally.
    /// </summary>
    private readonly HashSet<string> resources;

    public ReviewedPublicReadPolicy(IEnumerable<string> reviewedUris)
    {
        // Reading one item past the limit detects an oversized list without enumerating all of it.
        var raw = reviewedUris.Take(65).ToArray();
        if (raw.Length > 64) throw new ArgumentException("The reviewed public-read resource budget was exceeded.");
        resources = raw.Select(value => ValidateShape(value).AbsoluteUri)
            .ToHashSet(StringComparer.Ordinal);
        // Entries are sorted and joined with newlines, so the fingerprint does not depend on input
        // order or on duplicates.
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join("\n", resources.Order(StringComparer.Ordinal)))));
    }
    public string Fingerprint { get; }
    /// <summary>
    /// A URI that fails the shape check and one that is not listed throw the same exception.
    /// </summary>
    public Uri Require(string? value)
    {
        var uri = ValidateShape(value);
        if (!resources.Contains(uri.AbsoluteUri)) throw Denied();
        return uri;
    }

    private static Uri ValidateShape(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 || value.Contains('%') ||
            value.Contains('\\') || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            IPAddress.TryParse(uri.Host.Trim('[', ']'), out _) ||
            uri.HostNameType != UriHostNameType.Dns || !uri.Host.Contains('.') ||
            uri.Host.EndsWith(".", StringComparison.Ordinal) ||
            value.Split('/').Any(part => part is "." or ".."))
            throw Denied();
        return uri;
    }

    private static UnauthorizedAccessException Denied()
        => new("Public read denied: the exact host-reviewed HTTPS resource is required.");
}

/// <summary>Admits only HTTPS GET. Redirects fail closed; decompressed, no-proxy, credential-free transport.</summary>
public sealed class ReviewedPublicReadHandler : DelegatingHandler
{
    private readonly ReviewedPublicReadPolicy policy;
    /// <summary>
    /// 1,048,576 bytes.
    /// </summary>
    public const int MaximumResponseBytes = 1024 * 1024;
    public ReviewedPublicReadHandler(ReviewedPublicReadPolicy policy, HttpMessageHandler transport) : base(transport)
        => this.policy = policy;

    public static HttpMessageHandler PhysicalTransport()
    {
        var handler = PublicNetworkAddress.CreateGuardedHandler(allowUnspecifiedAddress: false,
            allowPrivateOrLocal: false);
        handler.UseCookies = false;
        handler.Credentials = null;
        handler.PreAuthenticate = false;
        // Without decompression, the byte budget counts the body exactly as received.
        handler.AutomaticDecompression = DecompressionMethods.None;
        handler.ConnectTimeout = TimeSpan.FromSeconds(10);
        return handler;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Any header other than User-Agent, such as Authorization or Cookie, causes a rejection.
        if (request.Method != HttpMethod.Get || request.Content is not null || request.RequestUri is null ||
            request.Headers.Any(header => header.Key != "User-Agent"))
            throw new UnauthorizedAccessException("Public read denied: only an uncredentialed, bodyless resource GET is admitted.");
        var uri = policy.Require(request.RequestUri.OriginalString);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        // A fresh message built from the validated Uri, so no caller headers, User-Agent included,
        // are forwarded.
        using var physical = new HttpRequestMessage(HttpMethod.Get, uri);
        var response = await base.SendAsync(physical, deadline.Token);
        // On any failure below, the response is disposed before the exception is rethrown.
        try
        {
            if ((int)response.StatusCode is >= 300 and < 400)
                throw new UnauthorizedAccessException("Public read denied: redirects require independent resource review.");
            // The declared length is checked first. The body is still counted while reading,
            // because the header may be missing or wrong.
            if (response.Content.Headers.ContentLength is > MaximumResponseBytes)
                throw new IOException("Public read exceeded its response byte budget.");
            using var output = new MemoryStream();
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            var buffer = new byte[8192]; int n;
            while ((n = await input.ReadAsync(buffer, deadline.Token)) > 0)
            {
                // Checked before writing. For example, with 1,048,000 bytes buffered, another
                // 8,192-byte read exceeds the budget and throws.
                if (output.Length + n > MaximumResponseBytes) throw new IOException("Public read exceeded its response byte budget.");
                output.Write(buffer, 0, n);
            }
            // Only the content type carries over to the replacement content. Other content headers
            // are dropped.
            var type = response.Content.Headers.ContentType;
            response.Content.Dispose();
            response.Content = new ByteArrayContent(output.ToArray());
            response.Content.Headers.ContentType = type;
            return response;
        }
        catch { response.Dispose(); throw; }
    }
}
