/*
 * Records for a prospecting workspace: an observed summary and audience hypotheses, with a
 * selected audience, researched companies, drafts and status that all default to null.
 */
namespace SydeTor.Agent.Business;

public sealed record BusinessProspectingWorkspace(
    BusinessObservedSummary Summary,
    BusinessAudienceHypothesis[] Audiences,
    string? SelectedAudienceId = null,
    BusinessProspectResearch[]? Companies = null,
    BusinessProspectDraft[]? Drafts = null,
    string? StatusMessage = null);

/// <summary>
/// A draft is keyed by ProspectId and Revision; EditedByOwner defaults to false and the email and
/// linked ids to null.
/// </summary>
public sealed record BusinessProspectDraft(
    Guid ProspectId,
    int Revision,
    string Subject,
    string Body,
    BusinessProspectingEvidence[] Evidence,
    DateTimeOffset CreatedAtUtc,
    bool EditedByOwner = false,
    string? SelectedEmail = null,
    Guid? CaseId = null,
    long? ContactId = null,
    long? TaskId = null);
