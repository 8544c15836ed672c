/*
 * Describes prospect data providers and the criteria for a prospect search, and checks a search
 * before use. ProspectProviderMetadata holds a provider's capabilities, cost and paging details,
 * while ProspectSearchSpec gathers filters, ranges and a lookalike seed. Validate throws
 * ArgumentException at the first failed check: similarity options first, then the seed domain,
 * numeric bounds and the string lists.
 */
using System.Linq;

namespace SydeTor.Agent.Prospecting;

public sealed record ProspectProviderMetadata(
    string Id, string Name, ProspectCapability Capabilities, string DocumentationUrl,
    string Restrictions, string CostUnit, decimal? EstimatedUnitsPerLookup = null,
    int? RequestsPerMinute = null, int MaxPageSize = 100, string[]? SupportedCriteria = null,
    string RetentionPolicy = "Customer must review the provider agreement before export or redistribution.")
{
    /// <summary>
    /// When null, CacheSemanticVersion is left out of serialized JSON instead of being written as
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? CacheSemanticVersion { get; init; }
}

public sealed record ProspectSearchSpec
{
    public string Query { get; init; } = "";
    public string[] Keywords { get; init; } = [];
    public string[] Industries { get; init; } = [];
    public string[] ExcludedIndustries { get; init; } = [];
    public string[] Locations { get; init; } = [];
    public string[] Technologies { get; init; } = [];
    public string[] Titles { get; init; } = [];
    public string[] ExcludedDomains { get; init; } = [];
    public int? MinEmployees { get; init; }
    public int? MaxEmployees { get; init; }
    public decimal? MinRevenue { get; init; }
    public decimal? MaxRevenue { get; init; }
    public int Limit { get; init; } = 50;
    public int MinimumScore { get; init; }
    public bool RequireEmail { get; init; }
    public bool ExcludeExistingCustomers { get; init; }
    public string[] Signals { get; init; } = [];
    public string? SimilarToDomain { get; init; }
    public ProspectSimilarityOptions Similarity { get; init; } = new();

    public void Validate()
    {
        // An init setter can still assign null over the default instance, so this check runs
        // before Similarity.Validate is called.
        if (Similarity is null)
        {
            throw new System.ArgumentException("Lookalike configuration is required.");
        }

        Similarity.Validate();
        // An empty or whitespace-only seed is rejected, while a null seed means no lookalike
        // search.
        if (SimilarToDomain is not null &&
            (SimilarToDomain.Length > 253 ||
             System.Linq.Enumerable.Any(SimilarToDomain, char.IsControl) ||
             string.IsNullOrWhiteSpace(SimilarToDomain)))
        {
            throw new System.ArgumentException("Choose a valid company domain as the lookalike seed.");
        }

        // Lifted nullable comparisons are false when a side is null, so each range is enforced
        // only when both bounds are set; for example, MinEmployees 50 with MaxEmployees 10 throws.
        if (Limit is < 1 or > 1000 || MinimumScore is < 0 or > 100 ||
            MinEmployees < 0 || MaxEmployees < 0 || MaxEmployees < MinEmployees ||
            MinRevenue < 0m || MaxRevenue < 0m || MaxRevenue < MinRevenue || Query is null || Query.Length > 4000)
        {
            throw new System.ArgumentException("Invalid search limits, score or ranges.");
        }

        foreach (var list in new[] { Keywords, Industries, ExcludedIndustries, Locations, Technologies, Titles, ExcludedDomains, Signals })
        {
            if (list is null || list.Length > 100 || list.Any(static x =>
                string.IsNullOrWhiteSpace(x) || x.Length > 300 || x.Any(char.IsControl)))
            {
                throw new System.ArgumentException("Search lists must contain at most 100 bounded nonempty values.");
            }
        }
    }
}
