/*
 * Provider that takes a prospect person and a credential and returns an enriched person.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Prospecting;

public interface IPersonEnrichmentProvider : IProspectingProvider
{
    Task<ProspectPerson> EnrichPersonAsync(
        ProspectPerson person,
        string credential,
        CancellationToken ct = default);
}
