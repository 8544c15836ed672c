/*
 * Immutable records describing a marketing campaign's saved revision history, with one summary per
 * revision holding its payload hash, size and current creative IDs.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SydeTor.Abstractions;

namespace SydeTor.Agent.Marketing;

public sealed record MarketingCampaignRevisionSummary(
    int Revision,
    Guid RunId,
    string Name,
    DateTimeOffset SavedAt,
    int CreativeCount,
    string PayloadHash,
    long PayloadBytes,
    Guid[] CurrentCreativeIds);

public sealed record MarketingCampaignHistory(
    int ProtocolVersion,
    string[] WriteModes,
    MarketingCampaignRevisionSummary[] Revisions)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer, and is
    /// then left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[] Capabilities
    {
        get;
        init => field = value;
    }
}
