using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

/// <summary>Required copy for one bounded vertical campaign scene.</summary>
public sealed record MarketingCreativeScene(
    string Headline,
    string SupportingText,
    string CallToAction,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? VisualAssetId = null);
