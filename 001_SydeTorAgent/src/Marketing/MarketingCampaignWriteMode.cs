/*
 * Whether a campaign write replaces content or appends one batch.
 */
namespace SydeTor.Agent.Marketing;

public enum MarketingCampaignWriteMode
{
    Replace = 0,
    AppendBatch = 1,
}
