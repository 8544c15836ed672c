/*
 * Tool id strings for reading and saving marketing campaign buyers.
 */
namespace SydeTor.Agent.Marketing;

public static class MarketingCampaignBuyerPolicy
{
    public const string ReadTool = "crm.marketing_buyers_read";
    public const string SaveTool = "crm.marketing_buyer_save";
}
