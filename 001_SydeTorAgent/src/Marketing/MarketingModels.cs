/*
 * Declares the kinds of page a lead's business link can be, the tool ids for reading and saving
 * campaign buyers, and whether campaign writes replace or append a batch.
 */
using System.ComponentModel.DataAnnotations;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Connectors;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Marketing;

public enum LeadBusinessPageKind
{
    /// <summary>
    /// Zero, so an unset value reads as Unknown.
    /// </summary>
    Unknown = 0,
    OwnBusiness,
    Article,
    Directory
}

public static class MarketingCampaignBuyerPolicy
{
    public const string ReadTool = "crm.marketing_buyers_read";
    public const string SaveTool = "crm.marketing_buyer_save";
}

public enum MarketingCampaignWriteMode
{
    Replace,
    AppendBatch
}
