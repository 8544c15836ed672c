/*
 * Binds one extraction answer for an email to camelCase JSON names through JsonPropertyName. The
 * answer says whether the email is promotional, names its merchant and lists its deals. Every deal
 * field is nullable, so a missing property deserializes as null rather than failing.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.Promotions;

public sealed class PromoExtractionResponse
{
    [JsonPropertyName("isPromotional")] public bool IsPromotional { get; set; }
    [JsonPropertyName("merchant")] public string? Merchant { get; set; }
    /// <summary>
    /// Starts as an empty list, so an answer with no deals property still yields a usable list.
    /// </summary>
    [JsonPropertyName("deals")] public List<PromoExtractedDeal> Deals { get; set; } = [];
}

public sealed class PromoExtractedDeal
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("discountPercent")] public double? DiscountPercent { get; set; }
    [JsonPropertyName("discountAmount")] public double? DiscountAmount { get; set; }
    [JsonPropertyName("minimumPurchase")] public double? MinimumPurchase { get; set; }
    [JsonPropertyName("restrictions")] public string? Restrictions { get; set; }
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// Kept as raw text, so an unreadable date still deserializes. It has the same form
    /// ResolveExpiration accepts as statedExpiresOn.
    /// </summary>
    [JsonPropertyName("expiresOn")] public string? ExpiresOn { get; set; }
    [JsonPropertyName("matchedInterests")] public List<string>? MatchedInterests { get; set; }
    [JsonPropertyName("relevance")] public double? Relevance { get; set; }
}
