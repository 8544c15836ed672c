namespace SydeTor.Abstractions.Computer;

/// <summary>A site whose sign-in the computer tools know: the origin it is allowed on and the page it starts from.</summary>
public sealed record SiteLoginProfile(string Id, string AllowedOrigin, string StartUrl);

/// <summary>
/// Known site sign-in profiles. The first commit ships no entries, so lookups that fall back to
/// this catalog find none and keep their own defaults.
/// </summary>
public static class SiteLoginCatalog
{
    public static IReadOnlyList<SiteLoginProfile> All { get; } = [];
}
