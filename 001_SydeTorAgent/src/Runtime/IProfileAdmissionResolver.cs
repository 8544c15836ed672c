using System;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Resolves profile admission authority: a profile's secret sharing policy can
/// only be resolved through the profile store, so the harness declares this
/// explicit boundary and the host stamps its own resolved policy. Hosts without
/// such a resolver keep the documented deny-by-default admission stamp.
/// </summary>
public interface IProfileAdmissionResolver
{
    /// <summary>
    /// explicitProfileId is required here, unlike IProfileResolver, where both the conversation id
    /// and the profile id may be null.
    /// </summary>
    Task<AdmissionResolvedProfile> ResolveAdmissionAsync(
        string conversationId,
        Guid explicitProfileId,
        CancellationToken ct = default);
}
