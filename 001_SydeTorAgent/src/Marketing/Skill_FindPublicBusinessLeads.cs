/*
 * Holds the data that goes into and comes out of public business lead research. One path is a
 * search-based discovery request, whose tallies come back in LeadDiscoveryResult. The other is an
 * exact single-URL research request, whose outcome comes back in LeadExactResearchResult.
 * ResearchedLead carries a found lead with its evidence and contact routes. The property setters
 * accept any value, so Validate must be called explicitly; it throws ArgumentException at the
 * first broken rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SydeTor.Skills;
using SydeTor.Abstractions;

namespace SydeTor.Agent.Marketing;

public sealed record ResearchedLead(
    string Domain,
    string Name,
    string SourceUrl,
    IReadOnlyList<LeadEvidence> Evidence,
    IReadOnlyList<string> ContactRoutes,
    string Query,
    LeadResearchUseScope UseScope = LeadResearchUseScope.Outreach);

public sealed record LeadDiscoveryIssue(string Source, string Reason);

/// <summary>
/// SavedDomains defaults to null, so readers must handle its absence separately from an empty list.
/// </summary>
public sealed record LeadDiscoveryResult(int Examined, int Saved, int Duplicates, int NoFit, IReadOnlyList<LeadDiscoveryIssue> Issues, IReadOnlyList<string>? SavedDomains = null);

public sealed class LeadDiscoveryRequest
{
    public string[] Queries { get; set; } = Array.Empty<string>();
    public string[] RequiredPhrases { get; set; } = Array.Empty<string>();
    public int MaxResultsPerQuery { get; set; } = 5;
    public string[] ExcludedDomains { get; set; } = Array.Empty<string>();

    public void Validate()
    {
        // Six queries, a blank query or a 301-character query each fail here.
        if (Queries is null || Queries.Length < 1 || Queries.Length > 5 || Queries.Any(q => string.IsNullOrWhiteSpace(q) || q.Length > 300))
            throw new ArgumentException("Supply 1–5 public business search queries, each at most 300 characters.");

        // Length is measured after trimming, so "  ab  " fails as two characters, while
        // surrounding spaces never count toward the 100 limit.
        if (RequiredPhrases is null || RequiredPhrases.Length < 1 || RequiredPhrases.Length > 8 || RequiredPhrases.Any(p => string.IsNullOrWhiteSpace(p) || p.Trim().Length is < 3 or > 100))
            throw new ArgumentException("Supply 1–8 fit phrases (3–100 characters). Every phrase must occur on the fetched page.");

        // An empty array passes, but a null array fails.
        if (ExcludedDomains is null || ExcludedDomains.Length > 100 || ExcludedDomains.Any(d => string.IsNullOrWhiteSpace(d) || d.Length > 253))
            throw new ArgumentException("Supply at most 100 excluded domains.");

        // The default of 5 passes, while 0 or 11 fails.
        if (MaxResultsPerQuery is < 1 or > 10)
            throw new ArgumentException("Choose 1–10 search results per query.");
    }
}

public sealed class LeadExactResearchRequest
{
    public string Url { get; set; } = "";
    public string[] RequiredPhrases { get; set; } = Array.Empty<string>();
    public LeadResearchUseScope UseScope { get; set; }
    public string Reason { get; set; } = "";

    public void Validate()
    {
        // Only whether the URL parses under the policy matters here, so the parsed Uri is
        // discarded.
        if (!LeadResearchUrlPolicy.TryGetBusinessUri(Url, out _))
            throw new ArgumentException("Supply one exact public business page URL.");

        if (RequiredPhrases is null || RequiredPhrases.Length < 1 || RequiredPhrases.Length > 8 || RequiredPhrases.Any(p => string.IsNullOrWhiteSpace(p) || p.Trim().Length is < 3 or > 100))
            throw new ArgumentException("Supply 1-8 literal phrases (3-100 characters). Every phrase must occur on the fetched page.");

        // This rejects integers cast to the enum that match no declared member. The default value
        // passes only if the enum declares a zero member.
        if (!Enum.IsDefined(UseScope))
            throw new ArgumentException("Choose a defined research use scope.");

        // Control characters such as newlines are rejected, which keeps the reason to a single
        // line.
        if (string.IsNullOrWhiteSpace(Reason) || Reason.Length > 300 || Reason.Any(char.IsControl))
            throw new ArgumentException("Supply a bounded research reason of at most 300 characters.");
    }
}

public sealed record LeadExactResearchResult(
    LeadExactResearchOutcome Outcome,
    string Domain,
    string ReturnedUrl,
    DateTimeOffset? RetrievedAtUtc,
    string? NormalizedTextSha256,
    int EvidenceCount,
    int RouteCount,
    string Issue);
