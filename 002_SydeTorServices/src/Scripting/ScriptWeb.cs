/*
 * Gives scripts their only way to make HTTP calls, screening each URL against an optional
 * allow-list before handing it to the injected client. The host entries are normalized once in the
 * constructor, and `Send` runs the host check and then the request. The convenience verbs go
 * through `Body`, which keeps only the response text, so a blocked or failed call yields its
 * message as a string. The credential methods look up a secret, turn it into a bearer header, a
 * custom header or a query parameter, and then re-enter `Send`, so signed requests pass the same
 * host check.
 */
using System.Text.Json;
using SydeTor.Services.Abstractions;
namespace SydeTor.Services.Scripting;

/// <summary>
/// Explicit HTTP inside a script. The web is reachable ONLY through this object — there is no
/// ambient fetch — so every request names its URL and, when the script is limited to specific
/// sites, is checked against that allow-list before it is sent. Requests may be signed with a
/// stored credential. Methods return the body string or a response record with status, so the
/// script can branch on outcome.
/// </summary>
public sealed class ScriptWeb
{
    private readonly IServiceHttpClient _http;
    private readonly ICredentialStore? _credentials;
    private readonly string? _defaultCredentialRef;
    /// <summary>
    /// An array of normalized hosts. It is null when no list was given. It is empty, and so blocks
    /// everything, when every given entry normalized to an empty string.
    /// </summary>
    private readonly IReadOnlyCollection<string>? _allowedHosts; // scopes every request; null = open
    public ScriptWeb(IServiceHttpClient http, CancellationToken ct, ICredentialStore? credentials = null, string? defaultCredentialRef = null, IReadOnlyCollection<string>? allowedHosts = null)
    {
        _http = http;
        _credentials = credentials;
        _defaultCredentialRef = defaultCredentialRef;
        _ct = ct;
        // Passing a null or empty collection leaves access open. Blank entries such as " " or "."
        // are dropped here rather than rejected.
        _allowedHosts = allowedHosts is { Count: > 0 }
            ? allowedHosts.Select(NormalizeHost).Where(h => h.Length > 0).ToArray()
            : null;
    }

    /// <summary>
    /// Every request and credential lookup is cancelled by this single token, which the script
    /// cannot replace.
    /// </summary>
    private readonly CancellationToken _ct;

    public Task<string> Get(string url) => Body("GET", url, null, null);
    public Task<string> Get(string url, IDictionary<string,string> headers) => Body("GET", url, null, headers);
    public Task<string> Post(string url, string body) => Body("POST", url, body, null);
    public Task<string> Post(string url, string body, IDictionary<string,string> headers) => Body("POST", url, body, headers);
    public Task<string> Put(string url, string body) => Body("PUT", url, body, null);
    public Task<string> Patch(string url, string body) => Body("PATCH", url, body, null);
    public Task<string> Delete(string url) => Body("DELETE", url, null, null);

    /// <summary>Full control: returns status + body without throwing on non-2xx.</summary>
    public async Task<ScriptWebResponse> Send(string method, string url, string? body = null, IDictionary<string,string>? headers = null)
    {
        // A refused host never reaches the HTTP client. Status 0 marks a locally produced failure,
        // and the reason takes the body's place.
        if (!IsHostAllowed(url, out var blockedReason))
            return new ScriptWebResponse(0, blockedReason, false);
        var r = await _http.SendAsync(
            new ServiceHttpRequest(method, url, AsReadOnly(headers), body, _allowedHosts is null),
            _ct).ConfigureAwait(false);
        return new ScriptWebResponse(r.Status, r.Body, r.Ok);
    }

    /// <summary>
    /// Matches the exact host or any subdomain of an allowed entry. With "api.example.com" allowed,
    /// "v2.api.example.com" passes, because it ends with ".api.example.com", while
    /// "badapi.example.com" fails, because the leading dot is required.
    /// </summary>
    private bool IsHostAllowed(string url, out string blockedReason)
    {
        blockedReason = string.Empty;
        if (_allowedHosts is null) return true;
        if (_allowedHosts.Count == 0)
        {
            blockedReason = "Blocked: this vibe's allowed-site list has no usable entries, so all web access is off until it's fixed on the app's page.";
            return false;
        }
        // Relative URLs and URLs with no host are refused when a list is in force, since there is
        // nothing to compare.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            blockedReason = "Blocked: this vibe is limited to specific sites, and that request's address couldn't be checked.";
            return false;
        }
        var host = uri.Host;
        foreach (var allowed in _allowedHosts)
        {
            if (host.Equals(allowed, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        blockedReason = $"Blocked: this vibe's web access is limited to {string.Join(", ", _allowedHosts)}, and '{host}' isn't on that list. "
            + "The vibe's owner can change the allowed sites on its Agents & tools page.";
        return false;
    }

    private static string NormalizeHost(string entry)
    {
        var trimmed = (entry ?? string.Empty).Trim().TrimEnd('.');
        if (trimmed.Length == 0) return string.Empty;
        var candidate = trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : "https://" + trimmed;
        return Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ? uri.Host : trimmed.ToLowerInvariant();
    }

    /// <summary>Sends a request authenticated with the named stored credential.</summary>
    public async Task<ScriptWebResponse> SendWithCredential(string credentialRef, string authScheme, string method, string url, string? body = null, IDictionary<string,string>? headers = null, string? authName = null)
    {
        if (_credentials is null)
            return new ScriptWebResponse(0, "No credential store is available in this host.", false);
        if (string.IsNullOrWhiteSpace(credentialRef))
            return new ScriptWebResponse(0, "credentialRef is required.", false);
        // The reference is trimmed for the lookup, but the error message shows it as given. A
        // blank secret counts the same as a missing one.
        var secret = await _credentials.GetAsync(credentialRef.Trim(), _ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(secret))
            return new ScriptWebResponse(0, "Credential '" + credentialRef + "' was not found.", false);
        return await SendWithSecretAsync(secret, authScheme, method, url, body, headers, authName).ConfigureAwait(false);
    }

    /// <summary>Sends a request authenticated with the tool's configured default credential.</summary>
    public Task<ScriptWebResponse> SendWithDefaultCredential(string authScheme, string method, string url, string? body = null, IDictionary<string,string>? headers = null, string? authName = null)
    {
        // The default credential route adds only this check and then follows the named-credential
        // path with the configured reference.
        if (string.IsNullOrWhiteSpace(_defaultCredentialRef))
            return Task.FromResult(new ScriptWebResponse(0, "No default credentialRef is configured for this tool.", false));
        return SendWithCredential(_defaultCredentialRef, authScheme, method, url, body, headers, authName);
    }

    /// <summary>
    /// Only the body is returned, so callers of `Get`, `Post` and the other verbs cannot tell a
    /// blocked or non-2xx result from a normal one.
    /// </summary>
    private async Task<string> Body(string method, string url, string? body, IDictionary<string,string>? headers)
        => (await Send(method, url, body, headers).ConfigureAwait(false)).Body;

    private async Task<ScriptWebResponse> SendWithSecretAsync(string secret, string authScheme, string method, string url, string? body, IDictionary<string,string>? headers, string? authName)
    {
        // The secret may be a JSON object that holds an `access_token` string or a plain token;
        // see `ExtractBearerToken`.
        var token = ExtractBearerToken(secret);
        // The copy uses a case-insensitive comparer, so setting "Authorization" below replaces a
        // script-supplied "authorization" header instead of sending both.
        var merged = headers is null
            ? new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string,string>(headers, StringComparer.OrdinalIgnoreCase);
        // A null scheme means "bearer". The comparison ignores case and surrounding spaces.
        switch ((authScheme ?? "bearer").Trim().ToLowerInvariant())
        {
            case "bearer":
                merged["Authorization"] = "Bearer " + token;
                break;
            case "header":
                merged[string.IsNullOrWhiteSpace(authName) ? "Authorization" : authName] = token;
                break;
            case "query":
                var param = string.IsNullOrWhiteSpace(authName) ? "access_token" : authName;
                url = url + (url.Contains('?') ? "&" : "?") + Uri.EscapeDataString(param) + "=" + Uri.EscapeDataString(token);
                break;
            default:
                // An unknown scheme returns status 0 before anything is sent.
                return new ScriptWebResponse(0, "Unsupported authScheme '" + authScheme + "'. Use bearer, header, or query.", false);
        }
        // The signed request goes through `Send`, so the allow-list still applies to it.
        return await Send(method, url, body, merged).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the `access_token` value only when the secret parses as a JSON object with a
    /// non-blank string property of that name. A parse exception or any other shape falls through
    /// to the raw secret.
    /// </summary>
    private static string ExtractBearerToken(string secret)
    {
        try
        {
            using var doc = JsonDocument.Parse(secret);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("access_token", out var token)
                && token.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(token.GetString()))
                return token.GetString()!;
        }
        catch
        {
        }
        return secret;
    }

    /// <summary>
    /// Copies into a new dictionary, so the request does not hold the caller's mutable instance.
    /// </summary>
    private static IReadOnlyDictionary<string,string>? AsReadOnly(IDictionary<string,string>? headers)
        => headers is null ? null : new Dictionary<string,string>(headers);
}

public sealed record ScriptWebResponse(int Status, string Body, bool Ok);
