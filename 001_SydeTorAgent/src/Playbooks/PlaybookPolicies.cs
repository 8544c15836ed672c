using System.Text.RegularExpressions;
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.Playbooks;

/// <summary>Shared checks for playbook manifests, packages and the links they build.</summary>
public static partial class PlaybookPolicies
{
    /// <summary>Lowercase letters and digits in dash-separated groups, e.g. "cold-outreach-2".</summary>
    [GeneratedRegex("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    public static partial Regex KebabIdRegex();

    /// <summary>
    /// A workspace-relative app path: starts with a single '/', has no '..' segment, backslash,
    /// whitespace or control character, and is at most 512 characters.
    /// </summary>
    public static bool IsSafeRelativeAppPath(string? path) =>
        !string.IsNullOrEmpty(path)
        && path.Length <= 512
        && path[0] == '/'
        && !path.StartsWith("//", StringComparison.Ordinal)
        && !path.Any(c => c == '\\' || char.IsWhiteSpace(c) || char.IsControl(c))
        && !path.Split('?', '#')[0].Split('/').Any(segment => segment == "..");

    /// <summary>
    /// Joins the origin (scheme, host and port) of an http(s) base URL with a safe app route.
    /// Returns null for a blank or non-http(s) base or an unsafe route.
    /// </summary>
    public static string? CombineOrigin(string? baseUrl, string route)
    {
        if (string.IsNullOrWhiteSpace(baseUrl) || !IsSafeRelativeAppPath(route) ||
            !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }
        return uri.GetLeftPart(UriPartial.Authority) + route;
    }

    /// <summary>
    /// Playbook answers are stored and shared as plain data, so a key that names a credential or
    /// a value that carries one is refused; secrets go through the secret handoff instead.
    /// </summary>
    public static void RefuseCredentialInAnswers(IReadOnlyDictionary<string, string> answers)
    {
        foreach (var (key, value) in answers)
        {
            if (CredentialPatterns.IsCredentialProperty(key) ||
                (value is not null && CredentialPatterns.ContainsSourceCredentialLiteral(value)))
            {
                throw new ArgumentException(
                    $"Playbook answer '{key}' looks like a credential. Use the secret handoff instead of storing it in answers.");
            }
        }
    }
}
