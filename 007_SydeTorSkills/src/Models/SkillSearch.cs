namespace SydeTor.Skills.Models;

/// <summary>
/// Filters and limits for <c>ISkillRegistry.SearchAsync</c>. Filters drop skills before scoring;
/// Limit applies after the results are sorted by relevance.
/// </summary>
public class SkillSearchOptions
{
    /// <summary>Most results returned.</summary>
    public int Limit { get; init; } = 10;

    /// <summary>Lowest relevance (0 to 1) a skill needs to be returned.</summary>
    public double MinRelevance { get; init; } = 0.1;

    /// <summary>Whether disabled skills are left out.</summary>
    public bool OnlyEnabled { get; init; } = true;

    /// <summary>When set, only skills of this category are searched.</summary>
    public SkillCategory? Category { get; init; }

    /// <summary>When set, skills below this trust level are left out.</summary>
    public SkillTrustLevel? MinTrustLevel { get; init; }
}

/// <summary>
/// One skill matched by a registry search.
/// </summary>
public class SkillSearchResult
{
    public required string SkillId { get; init; }

    public required string Name { get; init; }

    public string Description { get; init; } = "";

    /// <summary>Relevance to the query, from 0 to 1.</summary>
    public double Relevance { get; init; }

    /// <summary>Query terms and skill keywords that matched.</summary>
    public List<string> MatchingKeywords { get; init; } = [];

    public required SkillCategory Category { get; init; }

    public SkillTrustLevel TrustLevel { get; init; }
}
