/*
 * Declares an admission resolver that turns a conversation id and an explicit profile id into a
 * resolved profile.
 */
using SydeTor.Agent.Admission;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Routing;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public interface IProfileAdmissionResolver
{
    Task<AdmissionResolvedProfile> ResolveAdmissionAsync(
        string conversationId, Guid explicitProfileId, CancellationToken ct = default);
}
