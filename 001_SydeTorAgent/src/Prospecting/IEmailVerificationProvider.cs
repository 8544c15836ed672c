/*
 * Provider that verifies an email address and returns the same result type that discovery returns.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Prospecting;

public interface IEmailVerificationProvider : IProspectingProvider
{
    Task<ProspectEmailResult> VerifyEmailAsync(
        string email,
        string credential,
        CancellationToken ct = default);
}
