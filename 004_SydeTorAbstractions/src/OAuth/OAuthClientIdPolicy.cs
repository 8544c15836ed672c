/*
 * Decides whether a client_id URL, a requested redirect address and a fetched metadata document
 * may identify a public client. ValidateClientIdUrl runs first and hands out the parsed Uri, which
 * ValidateDocument later compares against the document's own client_id. ValidateDocument falls
 * back to LoopbackRedirectMatches when no redirect entry matches exactly. Each check returns a
 * reason on refusal and null on acceptance, and the first failing check wins.
 */
using System.Net;

namespace SydeTor.Abstractions.OAuth;

/// <summary>
/// Refusal-first policy for Client ID Metadata Document client_id URLs
/// (draft-ietf-oauth-client-id-metadata-document §3.2): the URL must be a
/// fixed https path with no fragment or credentials and a host that names
/// an actual domain, not an address. Loopback http is accepted only when a
/// gateway explicitly allows it (dev and tests).
/// </summary>
public static class OAuthClientIdPolicy
{
    /// <summary>
    /// The only token_endpoint_auth_method DeX supports: a native public
    /// client authenticates by PKCE, never by a client secret.
    /// </summary>
    public const string PublicClientAuthMethod = "none";

    /// <summary>
    /// Returns null when <paramref name="clientId"/> is a valid metadata-
    /// document URL, otherwise a human-readable reason.
    /// </summary>
    public static string? ValidateClientIdUrl(string? clientId, bool allowLoopbackHttp, out Uri? url)
    {
        url = null;
        if (string.IsNullOrWhiteSpace(clientId) || !Uri.TryCreate(clientId, UriKind.Absolute, out var parsed))
        {
            return "client_id must be an absolute URL.";
        }

        var loopback = allowLoopbackHttp && parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback;
        if (parsed.Scheme != Uri.UriSchemeHttps && !loopback)
        {
            return "client_id must be an https URL.";
        }

        if (!string.IsNullOrEmpty(parsed.Fragment) || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return "client_id must not contain a fragment or credentials.";
        }

        var path = parsed.AbsolutePath;
        var rawPath = parsed.OriginalString.Split('?')[0];
        if (path == "/" || path == "" || parsed.OriginalString.Contains("/./", StringComparison.Ordinal) ||
            parsed.OriginalString.Contains("/../", StringComparison.Ordinal) ||
            rawPath.EndsWith("/.", StringComparison.Ordinal) || rawPath.EndsWith("/..", StringComparison.Ordinal))
        {
            return "client_id must have a path without dot segments.";
        }

        if (!loopback)
        {
            // Brackets are stripped from IPv6 hosts so that IPAddress.TryParse recognizes them. A
            // loopback http URL already allowed above skips this check.
            var hostText = parsed.Host.Trim('[', ']');
            if (IPAddress.TryParse(hostText, out _) || parsed.IsLoopback)
            {
                return "client_id must name a public host.";
            }
        }

        url = parsed;
        return null;
    }

    /// <summary>
    /// draft-ietf-oauth-security-topics §4.1.1: for native clients the
    /// port may differ when both redirect URIs are http on a loopback
    /// address; everything else must match exactly. A gateway applying
    /// this over a client_id document's redirect list is the judgement
    /// of that document's host, with the same caveats the draft names.
    /// </summary>
    public static bool LoopbackRedirectMatches(string registered, string requested)
    {
        if (!Uri.TryCreate(registered, UriKind.Absolute, out var registeredUri) ||
            !Uri.TryCreate(requested, UriKind.Absolute, out var requestedUri))
        {
            return false;
        }

        if (registeredUri.Scheme != Uri.UriSchemeHttp || requestedUri.Scheme != Uri.UriSchemeHttp)
        {
            return false;
        }

        if (!IPAddress.TryParse(registeredUri.Host.Trim('[', ']'), out var address) ||
            !IPAddress.IsLoopback(address))
        {
            return false;
        }

        if (!registeredUri.IsDefaultPort)
        {
            return false;
        }

        // Host equality keeps the requested address on the same loopback literal. The path and
        // query must match case-sensitively, and a requested URI with credentials or a fragment is
        // refused.
        return string.Equals(registeredUri.Host, requestedUri.Host, StringComparison.OrdinalIgnoreCase)
            && string.Equals(registeredUri.PathAndQuery, requestedUri.PathAndQuery, StringComparison.Ordinal)
            && string.IsNullOrEmpty(requestedUri.UserInfo)
            && string.IsNullOrEmpty(requestedUri.Fragment);
    }

    /// <summary>
    /// Returns null when the fetched document may legitimately identify a
    /// client making this authorization request, otherwise a human-readable
    /// reason.
    /// </summary>
    public static string? ValidateDocument(Uri clientIdUrl, OAuthClientIdDocument? document, string? redirectUri)
    {
        if (document is null)
        {
            return "The client metadata document could not be read.";
        }

        if (!string.Equals(document.ClientId, clientIdUrl.OriginalString, StringComparison.Ordinal))
        {
            return "The client metadata document's client_id does not match its URL.";
        }

        // A redirect counts as registered if it is listed verbatim or matches a loopback entry
        // apart from the port. A document with no redirect list refuses every request.
        if (string.IsNullOrWhiteSpace(redirectUri) ||
            document.RedirectUris is null ||
            (!document.RedirectUris.Contains(redirectUri, StringComparer.Ordinal) &&
             !document.RedirectUris.Any(registered => LoopbackRedirectMatches(registered, redirectUri))))
        {
            return "redirect_uri is not registered in the client metadata document.";
        }

        // Shape is checked after registration, so a listed entry that has a fragment or uses
        // non-loopback http is still refused.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirectParsed) ||
            !string.IsNullOrEmpty(redirectParsed.Fragment) ||
            (redirectParsed.Scheme != Uri.UriSchemeHttps &&
             !(redirectParsed.Scheme == Uri.UriSchemeHttp && redirectParsed.IsLoopback)))
        {
            return "redirect_uri must be https (or http on loopback) without a fragment.";
        }

        // When the supported-methods list is present it decides alone and must contain 'none'.
        // Otherwise the single method, which defaults to 'none' when blank, must equal 'none'. For
        // example, method 'client_secret_basic' with the list ['none'] passes, but with no list it
        // fails.
        var method = string.IsNullOrWhiteSpace(document.TokenEndpointAuthMethod)
            ? PublicClientAuthMethod
            : document.TokenEndpointAuthMethod;
        var supported = document.TokenEndpointAuthMethodsSupported;
        if (!(supported is not null
            ? supported.Contains(PublicClientAuthMethod, StringComparer.Ordinal)
            : string.Equals(method, PublicClientAuthMethod, StringComparison.Ordinal)))
        {
            return $"token_endpoint_auth_method '{method}' is not supported; register a public client ('none') with PKCE.";
        }

        return null;
    }
}
