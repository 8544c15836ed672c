/*
 * Sends authenticated JSON requests for prospecting providers and gives subclasses helpers to
 * read, page and check the replies. SendAsync checks the credential and sends it in a header. It
 * applies a 35-second limit linked to the caller's token, turns non-success statuses into
 * ProspectProviderException codes, and parses a body of at most 8 MiB into a detached JsonElement.
 * The path readers return default, null or empty on any shape mismatch instead of throwing. The
 * domain, person and email checks let adapters confirm a returned record fits the request before
 * building assertions that carry an evidence reference.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
namespace SydeTor.Agent.Prospecting;
/// <summary>Schema-checking HTTP base for provider adapters.</summary>
public abstract class ProspectProviderHttp(HttpClient client) : IProspectingProvider
{
    private readonly HttpClient http = client;
    public abstract ProspectProviderMetadata Metadata { get; }
    /// <summary>
    /// Returns null for 404 or 204, so callers treat a missing record as absent rather than failed;
    /// with a null header the credential is checked but not sent.
    /// </summary>
    protected async Task<JsonElement?> SendAsync(HttpMethod method, string url, string credential, object? body = null, string? header = "X-Api-Key", CancellationToken ct = default)
    {
        // A blank credential, one with control characters or one over 8192 characters is reported
        // as missing before any request is built.
        if (string.IsNullOrWhiteSpace(credential) || credential.Length > 8192 || credential.Any(char.IsControl))
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.MissingCredential);
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Accept.ParseAdd("application/json");
        // TryAddWithoutValidation can still refuse the header, and that is reported as
        // MissingCredential too.
        if (header is not null && !request.Headers.TryAddWithoutValidation(header, credential))
            throw new ProspectProviderException(Metadata.Id, ProspectProviderError.MissingCredential);
        if (body is not null) request.Content = JsonContent.Create(body);
        // The linked source lets either the 35-second limit or the caller's token cancel both the
        // send and the body read.
        using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        requestTimeout.CancelAfter(TimeSpan.FromSeconds(35));
        HttpResponseMessage sent;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed below
            // under the same timeout.
            sent = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Network); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Network); }
        using var response = sent;
        // Retry-After may be a delta or a date; a date 30 seconds ahead gives 00:00:30, and a past
        // date is clamped to zero below.
        var retry = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } d ? d - DateTimeOffset.UtcNow : null);
        if (retry < TimeSpan.Zero) retry = TimeSpan.Zero;
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.NoContent) return null;
        // 202 is reported as Pending, with the Retry-After value or one minute when that header is
        // absent.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted) throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Pending, retry ?? TimeSpan.FromMinutes(1));
        // Maps 401, 403, 429 and 5xx to specific errors and every other failure to InvalidRequest,
        // passing retry through; 403 becomes PlanRestriction for one provider id only.
        if (!response.IsSuccessStatusCode) throw new ProspectProviderException(Metadata.Id, response.StatusCode switch {
            System.Net.HttpStatusCode.Unauthorized => ProspectProviderError.Authentication,
            System.Net.HttpStatusCode.Forbidden => Metadata.Id == "hunter" ? ProspectProviderError.PlanRestriction : ProspectProviderError.Authorization,
            System.Net.HttpStatusCode.TooManyRequests => ProspectProviderError.RateLimited,
            _ when (int)response.StatusCode >= 500 => ProspectProviderError.Unavailable,
            _ => ProspectProviderError.InvalidRequest
        }, retry);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(requestTimeout.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var bytes = new byte[16 * 1024];
            // Reads in 16 KiB chunks and checks the running total before each write, so a body
            // over 8 MiB fails as InvalidResponse without being fully buffered.
            while (await stream.ReadAsync(bytes, requestTimeout.Token).ConfigureAwait(false) is var read && read != 0)
            {
                if (buffer.Length + read > 8 * 1024 * 1024) throw new JsonException();
                buffer.Write(bytes, 0, read);
            }
            using var document = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
            // Clone detaches the root from the document, which is disposed when the method
            // returns.
            return document.RootElement.Clone();
        }
        catch (JsonException) { throw new ProspectProviderException(Metadata.Id, ProspectProviderError.InvalidResponse); }
        catch (HttpRequestException) { throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Network); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ProspectProviderException(Metadata.Id, ProspectProviderError.Network); }
    }
    /// <summary>
    /// A non-object along the way or a missing property yields default (Undefined), which the typed
    /// readers below turn into null or empty; an empty path returns value itself.
    /// </summary>
    protected static JsonElement Get(JsonElement value, params string[] path)
    {
        foreach (var p in path) { if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(p, out value)) return default; }
        return value;
    }
    protected static string? Text(JsonElement value, params string[] path) => Get(value, path) is { ValueKind: JsonValueKind.String } j ? j.GetString() : null;
    protected static int? Int(JsonElement value, params string[] path) => Get(value, path).TryGetInt32Safe();
    protected static long? Long(JsonElement value, params string[] path) => Get(value, path) is { ValueKind: JsonValueKind.Number } j && j.TryGetInt64(out var n) ? n : null;
    /// <summary>
    /// With an empty path, value itself must be the array.
    /// </summary>
    protected static IEnumerable<JsonElement> Items(JsonElement value, params string[] path) => (path.Length == 0 ? value : Get(value, path)) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();
    /// <summary>
    /// Pairs with a null value are dropped and the rest are escaped, so ("page","2"),("q",null)
    /// gives url?page=2; with no pairs kept the url still ends in "?".
    /// </summary>
    protected static string Query(string url, params (string Name, string? Value)[] pairs) => url + "?" + string.Join("&", pairs.Where(x => x.Value is not null).Select(x => Uri.EscapeDataString(x.Name) + "=" + Uri.EscapeDataString(x.Value!)));
    public static string NormalizeDomain(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || domain.Length > 2048 || domain.Any(char.IsControl)) throw new ArgumentException("A public company domain is required.");
        // Accepts a bare host or an http(s) URL, and rejects user info, non-default ports, IP
        // literals, single-label hosts and .local or .localhost names.
        if (!Uri.TryCreate(domain.Contains("://", StringComparison.Ordinal) ? domain : "https://" + domain, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length != 0 || !uri.IsDefaultPort || uri.HostNameType != UriHostNameType.Dns || !uri.Host.Contains('.') || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("A public company domain is required.");
        var host = uri.IdnHost;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..].ToLowerInvariant() : host.ToLowerInvariant();
    }
    /// <summary>
    /// Blank values are skipped; every assertion shares one evidence reference and is timestamped
    /// when built.
    /// </summary>
    protected ProspectAssertion[] Assertions(string endpoint, string recordIdentity, params (string Field, string? Value)[] fields)
        => fields.Where(x => !string.IsNullOrWhiteSpace(x.Value)).Select(x => new ProspectAssertion(x.Field, x.Value!, Metadata.Id, EvidenceReference(endpoint, recordIdentity), DateTimeOffset.UtcNow, null, "ProviderReported")).ToArray();
    protected static string EvidenceReference(string endpoint, string recordIdentity) => endpoint + (string.IsNullOrEmpty(recordIdentity) ? "" : "#record=" + Uri.EscapeDataString(recordIdentity));
    /// <summary>
    /// A null cursor means page 1; otherwise it must be plain digits from 1 to max, so "0", "-1" or
    /// "501" throw.
    /// </summary>
    protected static int Page(string? cursor, int max = 500) { if (cursor is null) return 1; if (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0 || value > max) throw new ArgumentException("Invalid provider page cursor."); return value; }
    /// <summary>
    /// Both sides pass through NormalizeDomain, so a null or invalid actual domain throws
    /// ArgumentException rather than returning false.
    /// </summary>
    protected static bool MatchesDomain(string? actual, string expected) => NormalizeDomain(actual ?? "") == NormalizeDomain(expected);
    protected static bool MatchesPerson(ProspectPerson requested, ProspectPerson returned)
    {
        // Collapses whitespace runs to single spaces and lower-cases, so "  Ann  Lee " equals "ann
        // lee".
        static string Normalize(string value) => string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // A field missing on either side does not count as a mismatch; only values present on both
        // sides must agree.
        if (!string.IsNullOrEmpty(requested.FirstName) && !string.IsNullOrEmpty(returned.FirstName) && Normalize(requested.FirstName) != Normalize(returned.FirstName)) return false;
        if (!string.IsNullOrEmpty(requested.LastName) && !string.IsNullOrEmpty(returned.LastName) && Normalize(requested.LastName) != Normalize(returned.LastName)) return false;
        // LinkedIn URLs compare case-insensitively, ignoring trailing slashes.
        if (requested.LinkedInUrl is not null && returned.LinkedInUrl is not null && !string.Equals(requested.LinkedInUrl.TrimEnd('/'), returned.LinkedInUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
    protected static string? RecordMetadata(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return null;
        // Raw text longer than 64K characters returns null.
        var text = value.GetRawText(); return text.Length > 64 * 1024 ? null : text;
    }
    /// <summary>
    /// Keeps only addresses that MailAddress parses back to the identical string, with no control
    /// characters and not at one fixed domain; anything else becomes null.
    /// </summary>
    protected static string? SafeEmail(string? email) => email is null || !System.Net.Mail.MailAddress.TryCreate(email, out var parsed) || parsed.Address != email || email.Any(char.IsControl) || email.EndsWith("@emailneedscredits.com", StringComparison.OrdinalIgnoreCase) ? null : email;
}
/// <summary>
/// Returns null for non-numbers and for numbers that are fractional or outside the Int32 range.
/// </summary>
internal static class ProspectJsonExtensions { public static int? TryGetInt32Safe(this JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var x) ? x : null; }
