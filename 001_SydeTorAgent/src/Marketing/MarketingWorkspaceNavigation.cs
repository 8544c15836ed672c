/*
 * Builds an absolute Studio URL from a workspace origin, or falls back to the MCP endpoint's
 * authority. It accepts only HTTPS, or plain HTTP on a loopback host.
 */
namespace SydeTor.Agent.Marketing;

/// <summary>Builds same-origin SydeTor Studio navigation targets from trusted workspace identity.</summary>
public static class MarketingWorkspaceNavigation
{
    public static string? Origin(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0
            || uri.Fragment.Length != 0 || uri.AbsolutePath != "/"
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))) return null;
        // Returns scheme and authority without a trailing slash.
        return uri.GetLeftPart(UriPartial.Authority);
    }

    public static string? Url(string? workspaceOrigin, string? mcpEndpoint, string path)
    {
        // Requires a root-relative path; "//" would be read as a different host.
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith('/')
            || path.StartsWith("//") || path.Contains('\\')
            || path.Any(char.IsControl)) return null;
        // A supplied but invalid workspace origin yields null, without falling back to the
        // endpoint.
        string? origin = workspaceOrigin is { } workspace
            ? Origin(workspace)
            : Uri.TryCreate(mcpEndpoint, UriKind.Absolute, out Uri? endpoint)
                ? Origin(endpoint.GetLeftPart(UriPartial.Authority))
                : null;
        return origin is null ? null : new Uri(new Uri(origin), path).AbsoluteUri;
    }
}
