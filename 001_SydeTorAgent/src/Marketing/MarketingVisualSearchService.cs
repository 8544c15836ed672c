using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

/// <summary>Metadata the operator saved for a cited public website image.</summary>
public sealed record MarketingVisualSource(
    Guid Id,
    string Website,
    string PageUrl,
    string ImageUrl,
    string SourceSha256,
    string Sha256,
    int Width,
    int Height,
    DateTimeOffset RetrievedAt,
    string ContextHash);

/// <summary>Saved website image plus its PNG bytes.</summary>
public sealed record MarketingVisualContent(
    MarketingVisualSource Source,
    [property: JsonIgnore] byte[] PngBytes);
