/*
 * Holds the tunable weights and limits for scoring how closely a candidate company matches a seed
 * company, plus records for the seed baseline, each scored dimension and the overall result with
 * its coverage and unknowns.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace SydeTor.Agent.Prospecting;

public sealed record ProspectSimilarityOptions
{
    /// <summary>
    /// The four default weights add up to 100, but Validate only requires a non-zero total, so
    /// weights need not sum to 100.
    /// </summary>
    public int IndustryWeight { get; init; } = 35;
    public int EmployeeWeight { get; init; } = 25;
    public int RevenueWeight { get; init; } = 15;
    public int TechnologyWeight { get; init; } = 25;
    public int MinimumCoveragePercent { get; init; } = 50;
    public int MaximumEvidenceAgeDays { get; init; } = 90;

    public void Validate()
    {
        var weights = new[] { IndustryWeight, EmployeeWeight, RevenueWeight, TechnologyWeight };
        // Because every weight must be between 0 and 1000, the sum can only be zero when all four
        // weights are zero.
        if (weights.Any(x => x < 0 || x > 1000) || weights.Sum() == 0 || MinimumCoveragePercent is < 0 or > 100 || MaximumEvidenceAgeDays is < 1 or > 3650)
            throw new ArgumentException("Invalid lookalike weights, evidence age or coverage requirement.");
    }
}

public sealed record ProspectSimilarityBaseline(string Domain, ProspectCompany Company, string SourceReference, string Version, string? MissingReason = null);
public sealed record ProspectSimilarityAspect(string Dimension, int Weight, int? Score, string Status, string CandidateValue, string SeedValue, string[] SourceReferences);
public sealed record ProspectSimilarityResult(string SeedDomain, string BaselineVersion, int? Score, int CoveragePercent, string Explanation, ProspectSimilarityAspect[] Aspects, string[] Unknowns, string[] SourceReferences, string PolicyVersion = "prospect-similarity.v1", string? InputVersion = null);
