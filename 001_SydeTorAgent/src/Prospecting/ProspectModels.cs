/*
 * Defines immutable records for a prospect company and its people. Each record carries assertions
 * that tie a field value to a provider, a source reference and a retrieval time. A company nests
 * people, technologies and assertions as arrays, and each person carries its own assertions.
 */
namespace SydeTor.Agent.Prospecting;

/// <summary>
/// A company-enrichment record discovered through a semantic market search.
/// Provider-specific names never belong in this model.
/// </summary>
public sealed record ProspectCompany
{
    /// <summary>
    /// Non-nullable strings default to empty rather than null, so a record built with only some
    /// initializers still holds empty strings here.
    /// </summary>
    public string ProviderId { get; init; } = "";
    public string? ProviderRecordId { get; init; }
    public string Name { get; init; } = "";
    public string Domain { get; init; } = "";
    public string Website { get; init; } = "";
    public string? Industry { get; init; }
    public int? Employees { get; init; }
    public string? Location { get; init; }
    public decimal? Revenue { get; init; }
    /// <summary>
    /// Arrays default to empty. Record equality compares these arrays by reference, so two
    /// companies holding equal contents in separate arrays are not equal.
    /// </summary>
    public ProspectPerson[] People { get; init; } = [];
    public ProspectPerson[] PendingPeople { get; init; } = [];
    public ProspectTechnology[] Technologies { get; init; } = [];
    public ProspectAssertion[] Assertions { get; init; } = [];
    public string? MetadataJson { get; init; }
}

public sealed record ProspectPerson
{
    public string ProviderId { get; init; } = "";
    public string? ProviderRecordId { get; init; }
    public string Name { get; init; } = "";
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Title { get; init; }
    public string? CompanyDomain { get; init; }
    public string? Email { get; init; }
    public string? EmailStatus { get; init; }
    public string? LinkedInUrl { get; init; }
    public ProspectAssertion[] Assertions { get; init; } = [];
    public string? MetadataJson { get; init; }
}

/// <summary>
/// When the optional arguments are omitted, Confidence, ObservedAt and ExpiresAt stay null and
/// VerificationStatus is "ProviderReported".
/// </summary>
public sealed record ProspectAssertion(
    string Field,
    string Value,
    string ProviderId,
    string SourceReference,
    DateTimeOffset RetrievedAt,
    double? Confidence = null,
    string VerificationStatus = "ProviderReported",
    DateTimeOffset? ObservedAt = null,
    DateTimeOffset? ExpiresAt = null);
