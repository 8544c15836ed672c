using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.AppControl;

/// <summary>
/// Standing permission the owner granted a connected agent: these recipients, from this
/// account, for this long, so the agent sends without asking again.
/// </summary>
public sealed record ConnectedAgentSendScope(
    Guid Id,
    Guid GrantId,
    Guid AccountId,
    IReadOnlyList<string> Recipients,
    ConnectedAgentSendMode Mode,
    int DailyLimit,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    string ScopeHash,
    string GrantedBy,
    DateTimeOffset? RevokedUtc = null)
{
    public const int DefaultAuthorityDays = 30;
    public const int DefaultDailyLimit = 20;

    public bool IsActive(DateTimeOffset now) => RevokedUtc is null && ExpiresUtc > now;

    /// <summary>
    /// True when <paramref name="recipients"/> are all covered: an exact address, or an
    /// address at a domain the owner permitted (written as "@school.example").
    /// </summary>
    public bool Covers(Guid accountId, IEnumerable<string> recipients)
    {
        if (accountId != AccountId) return false;
        var any = false;
        foreach (var raw in recipients)
        {
            any = true;
            var address = AppControlSendEnvelope.NormalizeAddress(raw);
            if (address.Length == 0) return false;
            var at = address.LastIndexOf('@');
            var domain = at >= 0 ? address[at..] : null;
            if (!Recipients.Any(entry => entry == address || (domain is not null && entry.StartsWith('@') && entry == domain))) return false;
        }

        return any;
    }

    /// <summary>
    /// Builds a scope over the normalized, distinct recipients, valid for
    /// <paramref name="authorityDays"/> days from <paramref name="now"/>.
    /// </summary>
    public static ConnectedAgentSendScope Derive(
        Guid grantId,
        Guid accountId,
        IEnumerable<string> recipients,
        string grantedBy,
        DateTimeOffset now,
        int authorityDays = DefaultAuthorityDays,
        int dailyLimit = DefaultDailyLimit,
        ConnectedAgentSendMode mode = ConnectedAgentSendMode.Send)
    {
        if (grantId == Guid.Empty) throw new ArgumentException("A grant is required.", nameof(grantId));
        if (accountId == Guid.Empty) throw new ArgumentException("An account is required.", nameof(accountId));
        if (authorityDays is < 1 or > 365) throw new ArgumentOutOfRangeException(nameof(authorityDays));
        if (dailyLimit < 1) throw new ArgumentOutOfRangeException(nameof(dailyLimit));

        var normalized = recipients.Select(AppControlSendEnvelope.NormalizeAddress).Where(r => r.Length > 0)
            .Distinct(StringComparer.Ordinal).OrderBy(r => r, StringComparer.Ordinal).ToArray();
        if (normalized.Length == 0) throw new ArgumentException("At least one recipient is required.", nameof(recipients));
        if (string.IsNullOrWhiteSpace(grantedBy)) throw new ArgumentException("The granting approval is required.", nameof(grantedBy));

        return new ConnectedAgentSendScope(
            Guid.NewGuid(),
            grantId,
            accountId,
            normalized,
            mode,
            dailyLimit,
            now,
            now.AddDays(authorityDays),
            Hash(grantId, accountId, normalized, mode),
            grantedBy.Trim());
    }

    /// <summary>
    /// Hash over what the scope allows, so a scope cannot quietly grow: any change to the grant,
    /// account, recipients or mode yields a different hash.
    /// </summary>
    public static string Hash(Guid grantId, Guid accountId, IEnumerable<string> recipients, ConnectedAgentSendMode mode)
    {
        var basis = $"{grantId:D}|{accountId:D}|{mode}|{string.Join(",", recipients.Select(AppControlSendEnvelope.NormalizeAddress).OrderBy(r => r, StringComparer.Ordinal))}";
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(basis)));
    }
}
