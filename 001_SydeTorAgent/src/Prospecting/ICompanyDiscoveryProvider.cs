using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Common.Search;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Prospecting;

public interface ICompanyDiscoveryProvider : IProspectingProvider
{
    /// <summary>
    /// Pass no cursor for the first page, and pass the cursor from the previous page to continue.
    /// </summary>
    Task<ProspectPage<ProspectCompany>> SearchCompaniesAsync(
        ProspectSearchSpec search,
        string credential,
        string? cursor = null,
        CancellationToken ct = default);
}

/// <summary>
/// Provider-neutral split between listing access and dossier refinement. Search and check use only
/// discovery capabilities; mapping a visible result to a company uses only this capability.
/// </summary>
public interface ICompanyEnrichmentProvider : IProspectingProvider
{
    /// <summary>
    /// Starts from a domain, not a search hit, which keeps enrichment separate from discovery.
    /// </summary>
    Task<ProspectCompany> EnrichCompanyAsync(
        string domain,
        string credential,
        CancellationToken ct = default);
}
