/*
 * Two immutable records carry data into and out of lead planning: a readiness input built with
 * init-only properties, and a positional result pairing a merged business profile with the names
 * of suggested fields and their evidence. Collections default to empty instances, so a caller that
 * sets none still hands over non-null values.
 */
using SydeTor.Abstractions.Portals;

namespace SydeTor.Agent.Playbooks;

/// <summary>
/// Inputs assembled upstream of <c>CreateDetectedLeadSearchPlan</c> that determine whether a
/// detected lead can attempt authentication at all.
/// </summary>
public sealed record OutreachLeadReadinessInput
{
    public BusinessIdentityProfile? BusinessProfile { get; init; }
    /// <summary>
    /// Each new instance gets an empty default, so consumers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<PortalAccountRecord> ExistingPortals { get; init; } = Array.Empty<PortalAccountRecord>();
    /// <summary>
    /// The default set compares case-insensitively, but a caller-assigned set keeps whatever
    /// comparer it was built with.
    /// </summary>
    public IReadOnlySet<string> VaultMatchedDomains { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<OutreachVaultSignal> VaultSignals { get; init; } = Array.Empty<OutreachVaultSignal>();
    public IReadOnlySet<Guid> PendingCheckpointPortalIds { get; init; } = new HashSet<Guid>();
    public bool CrmConnected { get; init; }
    /// <summary>
    /// The record does not tie this to CrmConnected, so either may be set without the other.
    /// </summary>
    public string? CrmBaseUrl { get; init; }
    public PlaybookRunSnapshot? ColdOutreachPlaybook { get; init; }
    /// <summary>
    /// Like the vault domains, the default set ignores letter case when matching provider ids.
    /// </summary>
    public IReadOnlySet<string> CrmConnectedProviderIds { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string? UserLeadGoal { get; init; }

    /// <summary>Total credential-use count across every vault login. Drives teaching-mode selection.</summary>
    public int TotalVaultLoginCount { get; init; }

    /// <summary>
    /// Verified secondary domains registered against the business profile. Treated as teaching-eligible
    /// when a vault login signal overlaps with them — the operator confirmed the relationship.
    /// </summary>
    public IReadOnlySet<string> RegisteredSecondaryDomains { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Output of the business-profile bootstrap LLM parser. <c>MergedProfile</c> already has the extracted
/// fields applied so callers can show one card per section and save with a single sanctioned path.
/// </summary>
public sealed record BusinessProfileBootstrapSuggestion(
    BusinessIdentityProfile MergedProfile,
    IReadOnlyList<string> SuggestedFieldNames,
    string? SuggestedTargetAudience,
    string? InferredPrimaryDomain,
    IReadOnlyList<string> EvidenceSources);
