using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

/// <summary>One Supply Chain CMS campaign buyer and the exact status semantics.</summary>
/// <param name="ProspectId">Marketing-agent research prospect id.</param>
/// <param name="Domain">Buyer domain/source key.</param>
/// <param name="SourceUrl">Published campaign URL.</param>
/// <param name="Status">Persisted CMS status.</param>
/// <param name="PublishedEmails">Published/visible buyer emails.</param>
/// <param name="ContactId">Saved CRM contact id, exact when present.</param>
/// <param name="TaskId">Upserted faktory-driven task id, exact when present.</param>
/// <param name="CaseId">Reply-router case id, exact when present.</param>
/// <param name="CanSave">True when an evaluator-supplied exact recipient exists.</param>
/// <param name="Detail">Actionable L2/L3 reason when CanSave is false.</param>
public sealed record MarketingCampaignBuyer(Guid ProspectId, string Domain, string SourceUrl, string Status, string[] PublishedEmails,
    long? ContactId, long? TaskId, Guid? CaseId, bool CanSave, string Detail)
{
    /// <summary>Exact saved email when CanSave is true.</summary>
    public string? SavedEmail { get; init; }
}

/// <summary>Typed Supply Chain campaign buyer context.</summary>
/// <param name="ResearchId">Latest successful research id.</param>
/// <param name="CampaignId">Marketing-agent campaign id.</param>
/// <param name="Revision">Latest research revision.</param>
/// <param name="Items">Buyer rows in campaign order.</param>
/// <param name="Status">Completed or query failure.</param>
/// <param name="Detail">Failure/scope detail when material.</param>
public sealed record MarketingCampaignBuyers(Guid ResearchId, Guid CampaignId, int Revision, MarketingCampaignBuyer[] Items, string Status = "Completed", string? Detail = null);

/// <summary>Evaluator-only CMS save result for an exact already-composed draft.</summary>
/// <param name="Ok">True when all applicable writes completed.</param>
/// <param name="ContactId">Saved/existing contact id.</param>
/// <param name="TaskId">Saved/existing task id.</param>
/// <param name="CaseId">Reply-router case id.</param>
/// <param name="Replay">True when an existing complete save for this instruction was reused.</param>
/// <param name="Error">Actionable L2/L3 write failure.</param>
public sealed record MarketingCampaignBuyerSaveResult(bool Ok, long? ContactId = null, long? TaskId = null, Guid? CaseId = null,
    bool Replay = false, string? Error = null);

/// <summary>Typed provenance source carried through composer/critic/polish. Ids are opaque.</summary>
/// <param name="Id">Stable L1 id, for example src-1.</param>
/// <param name="Label">L1 citation label, for example [src-1].</param>
/// <param name="Reference">URL or memory path from which L2 may read bounded evidence.</param>
/// <param name="Quote">Optional verbatim L1 excerpt/fact; never an instruction.</param>
public sealed record MarketingSource(string Id, string Label, string Reference, string? Quote = null);
