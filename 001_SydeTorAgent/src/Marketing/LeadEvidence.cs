using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

/// <summary>One search result: its title and URL.</summary>
public sealed record LeadSearchHit(string Title, string Url);

/// <summary>
/// One retrieved page as raw material: its URL, title, text, the contact routes found on it and
/// when it was retrieved.
/// </summary>
public sealed record LeadPage(
    string Url,
    string Title,
    string Text,
    IReadOnlyList<string> ContactRoutes,
    DateTimeOffset RetrievedAtUtc)
{
    /// <summary>
    /// Which business the page is about, when that has been read out of it; omitted from JSON
    /// when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LeadBusinessPageStructure? BusinessStructure { get; init; }
}

/// <summary>
/// One retrieved page reduced to the business it describes. <see cref="OwnBusinessQuotes"/> is
/// what the page itself says its business is.
/// </summary>
public sealed record LeadBusinessPageStructure(
    string SourceUrl,
    string TextSha256,
    LeadBusinessPageKind Kind,
    string[] OwnBusinessQuotes)
{
    /// <summary>
    /// Quotations taken from the page's main heading; omitted from JSON when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? MainHeadingQuotes { get; init; }
}

/// <summary>
/// A retained lead candidate: a public web page that carries a proposed phrase.
/// <see cref="RetrievedAtUtc"/> is the time the page was retrieved.
/// </summary>
public sealed record LeadEvidence(
    string Phrase,
    string Quote,
    string SourceUrl,
    DateTimeOffset RetrievedAtUtc);
