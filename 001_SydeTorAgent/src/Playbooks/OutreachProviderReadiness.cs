/*
 * Immutable positional records holding outreach readiness data: guided steps carry lists of action
 * links, provider items wrap a spec and an account status, and role summaries report coverage and
 * blocking flags.
 */
namespace SydeTor.Agent.Playbooks;

/// <summary>
/// The optional hints default to null, so callers set only the ones they have.
/// </summary>
public sealed record OutreachActionLink(
    string Label,
    string Destination,
    bool IsInAppRoute,
    string? SavedVaultLoginLabel = null,
    string? OwnerEmailHint = null,
    string? CostHint = null,
    string? ApiKeyUrl = null);

/// <summary>
/// PortalAccountId and PortalDisplayName are nullable separately; nothing here forces them to be
/// set together.
/// </summary>
public sealed record OutreachProviderReadinessItem(
    OutreachProviderSpec Spec,
    OutreachProviderAccountStatus Status,
    Guid? PortalAccountId,
    string? PortalDisplayName,
    bool HasSavedVaultLogin,
    bool HasPendingCheckpoint,
    string? CrmConnectUrl,
    string NextActionSummary,
    string? SavedVaultLoginLabel = null,
    string? MatchedOwnerEmail = null);

/// <summary>
/// Nothing ties SatisfiedByProviderId to IsSatisfied, so neither value implies the other.
/// </summary>
public sealed record OutreachRoleReadinessSummary(
    OutreachProviderRole Role,
    string RoleTitle,
    bool IsSatisfied,
    string? SatisfiedByProviderId,
    string Summary,
    bool BlocksColdSending,
    bool BlocksImmediateLeadDiscovery);
