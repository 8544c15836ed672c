/*
 * Names the CRM tools for reading and saving marketing buyers, and gives the campaign write modes.
 */
namespace SydeTor.Agent.Marketing;

public static class MarketingCampaignBuyerPolicy
{
    public const string ReadTool = "crm.marketing_buyers_read";
    public const string SaveTool = "crm.marketing_buyer_save";
}

public enum MarketingCampaignWriteMode { Replace, AppendBatch }
