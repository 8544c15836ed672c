using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// One AI-produced paid-campaign candidate submitted for human review.
/// </summary>
public sealed record MarketingCampaignSubmission
{
    public MarketingCampaignSubmission(
        Guid CampaignId,
        Guid GoalId,
        Guid RunId,
        int ExpectedRevision,
        MarketingGoalBinding Binding,
        string Name,
        MarketingCreativeDefinition[] Creatives,
        MarketingCreativeAsset[] Assets,
        MarketingComputeReceipt Compute)
    {
        this.CampaignId = CampaignId;
        this.GoalId = GoalId;
        this.RunId = RunId;
        this.ExpectedRevision = ExpectedRevision;
        this.Binding = Binding;
        this.Name = Name;
        this.Creatives = Creatives;
        this.Assets = Assets;
        this.Compute = Compute;
    }

    /// <summary>
    /// How the write request lands (<see cref="MarketingCampaignWriteMode"/>).
    /// Omitted from the wire when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketingCampaignWriteMode? WriteMode { get; init; }

    /// <summary>
    /// Ordered visual inputs for the creative set. Optional; omitted from the
    /// wire when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketingVisualSource[]? VisualSources { get; init; }

    /// <summary>
    /// Artwork sources for the campaign. Optional, in the same family as
    /// <see cref="VisualSources"/>; omitted from the wire when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketingArtworkSource[]? ArtworkSources { get; init; }

    /// <summary>
    /// Set when this submit revises a creative with review feedback.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MarketingCreativeRevisionLink? Revises { get; init; }

    public Guid CampaignId { get; init; }
    public Guid GoalId { get; init; }
    public Guid RunId { get; init; }
    public int ExpectedRevision { get; init; }
    public MarketingGoalBinding Binding { get; init; }
    public string Name { get; init; }
    public MarketingCreativeDefinition[] Creatives { get; init; }
    public MarketingCreativeAsset[] Assets { get; init; }
    public MarketingComputeReceipt Compute { get; init; }

    public void Deconstruct(
        out Guid CampaignId,
        out Guid GoalId,
        out Guid RunId,
        out int ExpectedRevision,
        out MarketingGoalBinding Binding,
        out string Name,
        out MarketingCreativeDefinition[] Creatives,
        out MarketingCreativeAsset[] Assets,
        out MarketingComputeReceipt Compute)
    {
        CampaignId = this.CampaignId;
        GoalId = this.GoalId;
        RunId = this.RunId;
        ExpectedRevision = this.ExpectedRevision;
        Binding = this.Binding;
        Name = this.Name;
        Creatives = this.Creatives;
        Assets = this.Assets;
        Compute = this.Compute;
    }
}

/// <summary>
/// A stored revision of a campaign: the submission it holds, when it was
/// saved, the identifiers reviewed for it, and whether it is paused.
/// </summary>
public sealed record MarketingCampaignState
{
    public MarketingCampaignState(
        int Revision,
        MarketingCampaignSubmission Submission,
        DateTimeOffset SavedAt,
        Guid[] ReviewedIds,
        bool Paused = false)
    {
        this.Revision = Revision;
        this.Submission = Submission;
        this.SavedAt = SavedAt;
        this.ReviewedIds = ReviewedIds;
        this.Paused = Paused;
    }

    public int Revision { get; init; }
    public MarketingCampaignSubmission Submission { get; init; }
    public DateTimeOffset SavedAt { get; init; }

    /// <summary>Identifiers reviewed when this revision was staged.</summary>
    public Guid[] ReviewedIds { get; init; }

    /// <summary>Whether the campaign is paused.</summary>
    public bool Paused { get; init; }

    public void Deconstruct(
        out int Revision,
        out MarketingCampaignSubmission Submission,
        out DateTimeOffset SavedAt,
        out Guid[] ReviewedIds,
        out bool Paused)
    {
        Revision = this.Revision;
        Submission = this.Submission;
        SavedAt = this.SavedAt;
        ReviewedIds = this.ReviewedIds;
        Paused = this.Paused;
    }
}

/// <summary>Receipt returned for a saved campaign revision and replayed on retry.</summary>
public sealed record MarketingCampaignReceipt
{
    public MarketingCampaignReceipt(
        Guid CampaignId,
        Guid RunId,
        int Revision,
        string PayloadHash,
        DateTimeOffset SavedAt,
        bool Replayed = false)
    {
        this.CampaignId = CampaignId;
        this.RunId = RunId;
        this.Revision = Revision;
        this.PayloadHash = PayloadHash;
        this.SavedAt = SavedAt;
        this.Replayed = Replayed;
    }

    public Guid CampaignId { get; init; }
    public Guid RunId { get; init; }
    public int Revision { get; init; }
    public string PayloadHash { get; init; }
    public DateTimeOffset SavedAt { get; init; }
    public bool Replayed { get; init; }

    public void Deconstruct(
        out Guid CampaignId,
        out Guid RunId,
        out int Revision,
        out string PayloadHash,
        out DateTimeOffset SavedAt,
        out bool Replayed)
    {
        CampaignId = this.CampaignId;
        RunId = this.RunId;
        Revision = this.Revision;
        PayloadHash = this.PayloadHash;
        SavedAt = this.SavedAt;
        Replayed = this.Replayed;
    }
}
