/*
 * Adds a company search variant that also takes a beforeRead callback with a string and a
 * cancellation token, on top of the plain discovery contract.
 */
using System.Text.Json;

namespace SydeTor.Agent.Prospecting;

public interface IObservedCompanyDiscoveryProvider : ICompanyDiscoveryProvider
{
    Task<ProspectPage<ProspectCompany>> SearchCompaniesObservedAsync(
        ProspectSearchSpec search,
        string credential,
        Func<string, CancellationToken, Task> beforeRead,
        string? cursor = null,
        CancellationToken ct = default);
}
