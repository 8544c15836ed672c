using System;
using System.Text.Json.Serialization;
using SydeTor.Skills;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// Positional record with value equality, but the array members compare by reference, so two
/// contexts holding equal arrays in separate instances are not equal.
/// </summary>
public sealed record MarketingCrmContext(
    int TenantId,
    string ActorId,
    int BriefRevision,
    string ContextHash,
    string Name,
    string Offer,
    string Audience,
    string[] AllowedClaims,
    string Culture,
    string TimeZoneId,
    MarketingSource[] Sources,
    string[] Campaigns,
    DateTimeOffset RetrievedAt,
    Guid? ExistingPlanId = null,
    int? ExistingPlanRevision = null)
{
    /// <summary>
    /// When writing JSON, System.Text.Json omits this key if the value is null; being init-only and
    /// outside the constructor, it is set through an object initializer.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BusinessWebsite { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ResearchLimit { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkspaceOrigin { get; init; }
}

public sealed record MarketingGoalBinding(
    string ConnectionName,
    int TenantId,
    string ActorId,
    string ContextHash,
    int BriefRevision,
    DateOnly StartsOn,
    string? Campaign = null,
    string? ConnectionEndpoint = null);

/// <summary>
/// Reviewed and OwnerEdited default to false when the caller omits them.
/// </summary>
public sealed record MarketingCalendarItem(
    Guid Id,
    DateOnly PlannedDate,
    string Channel,
    string Title,
    string Body,
    string[] SourceIds,
    string ContextHash,
    bool Reviewed = false,
    bool OwnerEdited = false);
