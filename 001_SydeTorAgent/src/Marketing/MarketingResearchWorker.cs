/*
 * Immutable records describing a marketing research job: a request pairing a goal binding with
 * prospect search criteria, one provider operation's timing and error category, and each matched
 * prospect with optional contact, task and case links.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Agent.Prospecting;

namespace SydeTor.Agent.Marketing;

public sealed record MarketingResearchRequest(
    Guid ResearchId,
    Guid GoalId,
    Guid CampaignId,
    Guid WorkerRunId,
    MarketingGoalBinding Binding,
    ProspectSearchSpec Criteria)
{
    /// <summary>
    /// A zero value is left out when serializing, so a first attempt carries no field, and a
    /// missing field reads back as zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int RecoveryAttempt { get; init; }
}

public sealed record MarketingResearchExecution(
    Guid Id,
    string? ProviderId,
    string Operation,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string? ErrorCategory);

public sealed record MarketingResearchMatch(
    Guid ProspectId,
    string Domain,
    string SourceUrl,
    string Status,
    long? ContactId,
    long? TaskId,
    Guid? CaseId = null,
    bool HasPublishedRoute = false,
    string HandoffStatus = "NeedsContactRoute");
