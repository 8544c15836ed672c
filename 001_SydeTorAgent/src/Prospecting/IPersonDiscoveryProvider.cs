/*
 * Provider that searches people at a domain who match the given titles and returns a ProspectPage;
 * the optional cursor, null by default, selects a later page.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Common.Search;

namespace SydeTor.Agent.Prospecting;

public interface IPersonDiscoveryProvider : IProspectingProvider
{
    Task<ProspectPage<ProspectPerson>> SearchPeopleAsync(
        string domain,
        IReadOnlyList<string> titles,
        string credential,
        string? cursor = null,
        CancellationToken ct = default);
}
