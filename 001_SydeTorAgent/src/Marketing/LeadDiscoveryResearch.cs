/*
 * Contracts for prospect discovery: web search and page reading, and a sink that checks whether a
 * domain is already saved and saves a researched lead. Enums classify the page kind, the research
 * outcome and the use scope.
 */
namespace SydeTor.Agent.Marketing;

public enum LeadBusinessPageKind
{
    Unknown,
    OwnBusiness,
    Article,
    Directory,
    /// <summary>An article on the company's own site about its own service: research, not a service page.</summary>
    CompanyOwnedContent,
    // The page parser's names for the same kinds.
    OwnService = OwnBusiness,
    ResearchOnly = Article,
    Ineligible = Directory,
}

public enum LeadExactResearchOutcome { Saved, Duplicate, NoFit, Unavailable, IdentityChanged }

public enum LeadResearchUseScope { Outreach, Reference }

/// <summary>Search and page capabilities used by paced account-scoped prospect discovery.</summary>
public interface ILeadDiscoveryWeb
{
    Task<System.Collections.Generic.IReadOnlyList<LeadSearchHit>> SearchAsync(
        string query,
        int count,
        CancellationToken ct);

    Task<LeadPage> ReadAsync(string url, CancellationToken ct);
}

public interface ILeadProspectSink
{
    Task<bool> ContainsDomainAsync(string domain, CancellationToken ct);

    Task<bool> SaveAsync(ResearchedLead lead, CancellationToken ct);
}
