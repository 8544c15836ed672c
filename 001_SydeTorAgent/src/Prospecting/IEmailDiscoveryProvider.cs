/*
 * Provider that looks up an email address for a prospect person with a credential.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Prospecting;

public interface IEmailDiscoveryProvider : IProspectingProvider
{
    Task<ProspectEmailResult> FindEmailAsync(
        ProspectPerson person,
        string credential,
        CancellationToken ct = default);
}
