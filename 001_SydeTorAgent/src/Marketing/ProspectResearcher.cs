/*
 * Declares the lead discovery contracts: a web port that searches for hits and reads a page by
 * URL, and a prospect sink that checks for an existing domain and saves a researched lead. It also
 * declares the outcomes and use scopes of exact research.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Culture;
using SydeTor.Agent.Library;
using SydeTor.Agent.Routing;
using SydeTor.Agent.Tools;
using SydeTor.Agent.Instructions;
using SydeTor.Agent.Development;
using SydeTor.Agent.Knowledge;
using SydeTor.Agent.Workflows;

namespace SydeTor.Agent.Marketing;

public interface ILeadDiscoveryWeb
{
    Task<IReadOnlyList<LeadSearchHit>> SearchAsync(string query, int count, CancellationToken ct);
    Task<LeadPage> ReadAsync(string url, CancellationToken ct);
}

public interface ILeadProspectSink
{
    Task<bool> ContainsDomainAsync(string domain, CancellationToken ct);
    Task<bool> SaveAsync(ResearchedLead lead, CancellationToken ct);
}

public enum LeadExactResearchOutcome { Saved, Duplicate, NoFit, Unavailable, IdentityChanged }

public enum LeadResearchUseScope { Outreach, Reference }
