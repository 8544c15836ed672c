/*
 * Records who authorised a continual objective (kind, id, whether a user started it, whether it
 * runs unattended, optional scope), with two factories that validate the id and set kind and
 * defaults.
 */
using System.Collections.ObjectModel;

namespace SydeTor.Agent.Continual;

public sealed record ContinualObjectiveAuthority(
    ContinualAuthorityKind Kind,
    string AuthorityId,
    bool UserInitiated,
    bool Unattended,
    string? ScopeKind = null,
    IReadOnlyList<string>? ScopeValues = null)
{
    public static ContinualObjectiveAuthority UserRequested(
        string authorityId,
        string? scopeKind = null,
        IReadOnlyList<string>? scopeValues = null,
        bool unattended = false)
        => new(
            ContinualAuthorityKind.UserRequest,
            RequireAuthority(authorityId),
            true,
            unattended,
            scopeKind,
            scopeValues);

    /// <summary>
    /// Differs from UserRequested only in kind and in defaulting unattended to true; both mark the
    /// authority as user initiated.
    /// </summary>
    public static ContinualObjectiveAuthority Delegated(
        string authorityId,
        string? scopeKind = null,
        IReadOnlyList<string>? scopeValues = null,
        bool unattended = true)
        => new(
            ContinualAuthorityKind.DurableDelegation,
            RequireAuthority(authorityId),
            true,
            unattended,
            scopeKind,
            scopeValues);

    private static string RequireAuthority(string authorityId)
    {
        // Surrounding whitespace is trimmed, so "  ops " becomes "ops"; null, empty or blank ids
        // throw.
        if (!string.IsNullOrWhiteSpace(authorityId)) return authorityId.Trim();
        throw new ArgumentException("An authority id is required.", nameof(authorityId));
    }

    public MissionAuthority? MissionResources { get; init; }

    /// <summary>
    /// Copied once at construction into a read-only list, empty when ScopeValues is null, so later
    /// edits to the caller's list do not appear here.
    /// </summary>
    public IReadOnlyList<string> EffectiveScopeValues { get; } =
        new ReadOnlyCollection<string>((ScopeValues ?? Array.Empty<string>()).ToArray());
}
