/*
 * Confines links opened from the desktop app to the single HTTPS origin parsed from a saved base
 * URL. TryGetOrigin gates every public check. TryResolve and IsAllowedPageNavigation then compare
 * scheme, host and port through SameOrigin, screen paths with IsValidTarget, and refuse login,
 * registration and handoff routes after repeated percent-decoding. IsValidHandoff separately
 * accepts a ticket URL only on the handoff route and only before expiry. That URL must carry
 * exactly a ticket and a target equal to an expected target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTor.Abstractions.Crm;

/// <summary>Validates links and token-exchange redirects against a single HTTPS CRM origin.</summary>
public static class CrmLinkPolicy
{
    /// <summary>Target used when no link is given.</summary>
    public const string DefaultPath = "/dashboard";

    /// <summary>
    /// Ordinary navigation refuses this decoded route unless allowHandoff is set, and
    /// IsValidHandoff requires the path to match it verbatim.
    /// </summary>
    public const string HandoffPath = "/Account/CompleteDesktopHandoff";
    /// <summary>
    /// Upper bound on a target's full length, checked in IsValidTarget before any decoding.
    /// </summary>
    public const int MaxTargetLength = 2000;

    /// <summary>Parse a saved CRM URL into an HTTPS origin.
    /// No user-info, path, query or fragment is allowed.</summary>
    public static bool TryGetOrigin(string baseUrl, out Uri origin)
    {
        origin = null;
        // A bare https host with only a trailing slash passes, because its AbsolutePath is "/".
        // Any extra path segment, query, fragment or user-info fails. Null input also fails,
        // because the trimmed value is null and TryCreate rejects it.
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(parsed.Host)
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || parsed.AbsolutePath != "/" || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
        {
            return false;
        }

        origin = parsed;
        return true;
    }

    public static bool SameOrigin(string first, string second)
        => TryGetOrigin(first, out var left) && TryGetOrigin(second, out var right) && SameOrigin(left, right);

    /// <summary>
    /// Compares the scheme, the punycode host ignoring case, and the port, so an omitted port and
    /// :443 match. Only the second URI is checked for user-info, because every caller passes an
    /// origin from TryGetOrigin as the first.
    /// </summary>
    private static bool SameOrigin(Uri left, Uri right)
        => left.Scheme == right.Scheme && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
            && left.Port == right.Port && string.IsNullOrEmpty(right.UserInfo);

    /// <summary>Resolve a user- or backend-supplied target to a single, local, same-origin URL.
    /// A bare value such as `dashboard` or `/client/abc:12?tab=timeline` is added as a local path and query.</summary>
    public static bool TryResolve(string baseUrl, string link, out Uri absolute, out string target)
    {
        absolute = null;
        target = string.Empty;
        if (!TryGetOrigin(baseUrl, out var origin)) return false;

        var raw = string.IsNullOrWhiteSpace(link) ? DefaultPath : link.Trim();
        // Only text without a leading slash is tried as an absolute URL. A same-origin absolute
        // URL is reduced to its path, query and fragment, so it then passes the same checks as a
        // relative link.
        if (!raw.StartsWith('/') && Uri.TryCreate(raw, UriKind.Absolute, out var parsed))
        {
            if (!SameOrigin(origin, parsed)) return false;
            raw = parsed.PathAndQuery + parsed.Fragment;
        }
        else if (!raw.StartsWith('/'))
            raw = "/" + raw;

        // The combined URI is checked again after resolving against the origin. A target whose
        // decoded path lands on a login or handoff route is refused, even when the raw text looked
        // plain.
        if (!IsValidTarget(raw) || !Uri.TryCreate(origin, raw, out var combined) || !SameOrigin(origin, combined)
            || IsHandoffPath(combined.AbsolutePath) || IsAuthenticationEntryPath(combined.AbsolutePath))
            return false;

        // The target keeps its path, query and fragment in escaped form. IsValidHandoff compares a
        // handoff's target parameter to such a string ordinally.
        target = combined.PathAndQuery + combined.Fragment;
        absolute = combined;
        return true;
    }

    /// <summary>Bound and validate a post-authentication target before exchange/redirect.</summary>
    public static bool IsValidTarget(string value)
    {
        // Protocol-relative //, backslashes, embedded schemes and any whitespace or control
        // character are refused before any decoding.
        if (string.IsNullOrEmpty(value) || value.Length > MaxTargetLength || value[0] != '/'
         || value.StartsWith("//", StringComparison.Ordinal) || value.Contains('\\')
         || value.Contains("://", StringComparison.Ordinal) || value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
            return false;

        // Only the path is decoded, so escapes in the query and fragment are not rechecked.
        var normalized = value.Split('?', '#')[0];
        // Three unescape rounds catch layered encoding. For example, /%252Fhost becomes /%2Fhost,
        // then //host, and is refused in the second round.
        for (var i = 0; i < 3; i++)
        {
            normalized = Uri.UnescapeDataString(normalized);
            if (normalized.StartsWith("//", StringComparison.Ordinal) || normalized.Contains('\\')
             || normalized.Any(char.IsControl)) return false;
        }

        // The whole value, including the query, must still parse as a relative URI.
        return Uri.TryCreate(value, UriKind.Relative, out _);
    }

    /// <summary>Validate an already fetched browser URL after any number of redirects.</summary>
    public static bool IsAllowedPageNavigation(string baseUrl, string url, bool allowHandoff = false)
    {
        // The browser's final address is capped at 16384 characters, separately from
        // MaxTargetLength. Only its path is run through IsValidTarget.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 16384 || !TryGetOrigin(baseUrl, out var origin)
         || !Uri.TryCreate(url, UriKind.Absolute, out var absolute) || !SameOrigin(origin, absolute)
         || !IsValidTarget(absolute.AbsolutePath) || url.Any(char.IsControl))
            return false;
        // Authentication entry pages are always refused, and the handoff route passes only when
        // the caller sets allowHandoff.
        return !IsAuthenticationEntryPath(absolute.AbsolutePath)
            && (allowHandoff || !IsHandoffPath(absolute.AbsolutePath));
    }

    private static bool IsHandoffPath(string path)
        => string.Equals(DecodePath(path), HandoffPath, StringComparison.OrdinalIgnoreCase);

    private static bool IsAuthenticationEntryPath(string path)
    {
        path = DecodePath(path);
        return path.StartsWith("/Account/Login", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/Account/Register", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/Account/ExternalLogin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/Account/PerformExternalLogin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/Account/CompleteTenantLogin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decodes three times to match IsValidTarget, and trims trailing slashes so that
    /// /Account/ExternalLogin/ still equals the listed path.
    /// </summary>
    private static string DecodePath(string path)
    {
        for (var i = 0; i < 3; i++) path = Uri.UnescapeDataString(path);
        return path.TrimEnd('/');
    }

    /// <summary>The unexpired ticket lands only on the handoff route, carries exactly a ticket and a target, and
    /// points back at the exact already validated destination.</summary>
    public static bool IsValidHandoff(string baseUrl, string target, string url,
        DateTime? expiresAtUtc, DateTime utcNow)
    {
        // The path must equal HandoffPath exactly, including case. A null expiry, or one at or
        // before utcNow, fails.
        if (!TryGetOrigin(baseUrl, out var origin) || !Uri.TryCreate(url, UriKind.Absolute, out var absolute)
         || !SameOrigin(origin, absolute) || absolute.AbsolutePath != HandoffPath || !string.IsNullOrEmpty(absolute.Fragment)
         || expiresAtUtc is null || expiresAtUtc <= utcNow)
            return false;
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each key and value has + turned into a space and is unescaped. A key repeated in any
        // case, such as ticket and TICKET, fails the whole handoff.
        foreach (var pair in absolute.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(part[0].Replace('+', ' '));
            var keyValue = part.Length == 2 ? Uri.UnescapeDataString(part[1].Replace('+', ' ')) : string.Empty;
            if (!query.TryAdd(key, keyValue)) return false;
        }

        // Exactly two keys are allowed. For example, ?ticket=a&target=%2Fdashboard passes when the
        // expected target is /dashboard, while any extra parameter fails.
        return query.Count == 2 && query.TryGetValue("ticket", out var ticket)
         && !string.IsNullOrWhiteSpace(ticket)
         && query.TryGetValue("target", out var targetValue)
         && string.Equals(targetValue, target, StringComparison.Ordinal);
    }
}
