using System.Text.Json.Serialization;

namespace SydeTor.Agent.Marketing;

/// <summary>Structural facts read from one business web page.</summary>
public sealed record LeadBusinessPageStructure(
    string SourceUrl,
    string TextSha256,
    LeadBusinessPageKind Kind,
    string[] OwnBusinessQuotes)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? MainHeadingQuotes { get; init; }
}
