/*
 * Immutable records for a saved customer plan, with its revision, brief, draft, research sources,
 * open decisions and progress, and for a plan operation's result.
 */
namespace SydeTor.Agent.Business;

/// <summary>
/// ResearchBudget defaults to 3, the same value as
/// BusinessCustomerPlanPolicy.DefaultResearchBudget.
/// </summary>
public sealed record BusinessCustomerPlan(
    Guid PlanId, int Revision, string Goal, string? Website, int BriefRevision,
    BusinessBriefDefinition CurrentBrief, BusinessCustomerDraft Draft,
    BusinessCustomerPlanSource[] Sources, string[] MissingDecisions,
    BusinessCustomerPlanProgress Progress, long? OwnedTaskId = null, Guid[]? ProspectIds = null,
    string? ResearchSummary = null, string? NextAction = null,
    string InitialMode = "Review", bool OutboundEnabled = false,
    BusinessProspectingWorkspace? Prospecting = null, int ResearchBudget = 3);
public sealed record BusinessCustomerPlanResult(bool Ok, BusinessCustomerPlan? Plan = null, string? Error = null, bool Replay = false);
