/*
 * Declares an immutable record that holds a lead-automation readiness snapshot as positional
 * properties; it has no logic of its own, so the code that builds it sets every value.
 */
namespace SydeTor.Agent.Playbooks;

/// <summary>
/// As a sealed record, two plans compare equal by value, but their list properties compare by
/// reference. The last four parameters are optional, so a plan built without vault or domain data
/// reports zero vault logins, no import needed, no secondary domain and a null safety warning.
/// </summary>
public sealed record LeadAutomationReadinessPlan(
    bool HasBusinessProfile,
    int BusinessProfilePopulatedCount,
    string InferredBusinessName,
    string InferredPrimaryDomain,
    IReadOnlyList<string> SuggestedLookalikeDomains,
    string InferredServiceArea,
    string InferredOffer,
    IReadOnlyList<string> MissingBusinessProfileFields,
    bool CrmConnected,
    string CrmBaseUrl,
    int PlaybookCompletedSteps,
    int PlaybookTotalSteps,
    string PlaybookCurrentStepId,
    string PlaybookCurrentStepTitle,
    bool CanStartImmediateLeadDiscovery,
    bool ReadyForColdOutreachSending,
    IReadOnlyList<OutreachRoleReadinessSummary> RoleSummaries,
    IReadOnlyList<OutreachProviderReadinessItem> Providers,
    IReadOnlyList<string> AutomaticActionsAvailable,
    IReadOnlyList<string> HumanCheckpointsNeeded,
    string RecommendedNextProviderId,
    string PlainEnglishSummary,
    int VaultLoginCount = 0,
    bool NeedsPasswordVaultImport = false,
    bool HasSecondaryOutreachDomain = false,
    string PrimaryDomainSafetyWarning = null);
