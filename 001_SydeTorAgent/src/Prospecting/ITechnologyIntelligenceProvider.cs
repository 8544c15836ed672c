/*
 * Provider that lists the technologies it finds for a domain, using a credential.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Prospecting;

public interface ITechnologyIntelligenceProvider : IProspectingProvider
{
    Task<IReadOnlyList<ProspectTechnology>> GetTechnologiesAsync(
        string domain,
        string credential,
        CancellationToken ct = default);
}
