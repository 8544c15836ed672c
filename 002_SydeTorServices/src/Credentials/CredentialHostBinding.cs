namespace SydeTor.Services.Credentials;

/// <summary>
/// Hostname binding for API-key credentials. A `BoundHosts` list restricts
/// injection to consumers that target a host the credential is bound to.
/// An empty list means the legacy behaviour (any host); in that case the
/// service-definition fallback below supplies the hosts.
/// </summary>
public static class CredentialHostBinding
{
    /// <summary>
    /// Extract a lowercase, www-stripped host from a host string OR a full
    /// URL (`"https://api.github.com/user"`, `"api.stripe.com"`,
    /// `"HTTPS://WWW.API.STRIPE.COM:443/v1"` all → the bare host). Null when
    /// nothing host-shaped can be parsed.
    /// </summary>
    public static string? HostOf(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return null;
        string candidate = entry.Trim();
        // A bare host has no scheme — give it one so Uri can parse it.
        if (!candidate.Contains("://", StringComparison.Ordinal))
            candidate = "https://" + candidate;
        // This rejects input that parses as a URI but has no host.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0)
            return null;
        // IdnHost gives the ASCII (punycode) form, so Unicode and ASCII spellings of one host
        // compare equal. Lowercasing makes the ordinal comparisons in Allows and the deduplication
        // work.
        string host = uri.IdnHost.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host.Substring(4) : host;
    }

    /// <summary>
    /// Does `boundEntries` (the credential's `BoundHosts`) permit injection
    /// into `host`? An entry matches when it resolves to `host` itself or a
    /// SUBDOMAIN of it — `"github.com"` binding `api.github.com`.
    /// </summary>
    public static bool Allows(IEnumerable<string> boundEntries, string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        // A trailing dot is dropped so "api.github.com." matches the same entries as
        // "api.github.com".
        string consumer = host.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (string entry in boundEntries)
        {
            string? bound = HostOf(entry);
            // An unparseable entry is skipped, so one bad entry doesn't block the others.
            if (bound is null)
                continue;
            // The leading "." makes only real subdomains match, so "notgithub.com" is not allowed
            // by a "github.com" entry.
            if (consumer == bound || consumer.EndsWith("." + bound, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fallback binding SOURCE: when a credential carries no `BoundHosts`,
    /// the hosts are the baseUrls of the enabled REST service DEFINITIONS
    /// currently referencing it.
    ///
    /// `sameName` compares a definition's credential reference with the
    /// credential's name; the default is ordinal-ignore-case.
    /// </summary>
    public static IReadOnlyList<string> FromServiceDefinitions(
        IEnumerable<ServiceDefinition> definitions,
        string credentialName,
        Func<string, string, bool>? sameName = null)
    {
        sameName ??= (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        List<string> hosts = [];
        foreach (ServiceDefinition definition in definitions)
        {
            if (!definition.Enabled
                || definition.Kind != ServiceKind.RestApi
                || string.IsNullOrWhiteSpace(definition.CredentialRef)
                || !sameName(definition.CredentialRef, credentialName))
            {
                continue;
            }
            // A matching definition without a baseUrl adds no host.
            if (!definition.Config.TryGetValue("baseUrl", out string? baseUrl))
                continue;
            string? host = HostOf(baseUrl);
            // An ordinal comparison is enough here because HostOf already returned lowercase
            // hosts.
            if (host is not null && !hosts.Contains(host, StringComparer.Ordinal))
                hosts.Add(host);
        }
        // The list is empty when no enabled REST definition references the credential.
        return hosts;
    }
}
