using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Common.Search;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Prospecting;

/// <summary>
/// Optional boundary for discovery APIs that cannot make an independent consistent-read claim.
/// It permits a provider to record the precise non-repeatable ordered source page after search and
/// before its envelope is minted. Pagination-only and snapshot-consistent providers must not use it.
/// The hook receives only host-owned, non-secret candidate data and the already-masked cursor.
/// </summary>
public interface IObservedCompanyDiscoveryProvider : ICompanyDiscoveryProvider
{
    /// <summary>
    /// beforeRead runs between the search and the return of the page, so whatever it records
    /// matches the page the caller receives.
    /// </summary>
    Task<ProspectPage<ProspectCompany>> SearchCompaniesObservedAsync(
        ProspectSearchSpec search,
        string credential,
        Func<string, CancellationToken, Task> beforeRead,
        string? cursor = null,
        CancellationToken ct = default);
}
