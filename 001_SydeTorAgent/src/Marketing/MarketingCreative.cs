namespace SydeTor.Agent.Marketing;

/// <summary>Creative direction for a whole campaign.</summary>
public sealed record MarketingCreativeScene(
    string Headline, string SupportingText, string CallToAction,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    Guid? VisualAssetId = null);

/// <summary>A website image accepted as evidence before it may be persisted for a render.</summary>
public sealed record MarketingVisualSource(
    Guid Id, string Website, string PageUrl, string ImageUrl,
    string SourceSha256, string Sha256, int Width, int Height, DateTimeOffset RetrievedAt, string ContextHash);
