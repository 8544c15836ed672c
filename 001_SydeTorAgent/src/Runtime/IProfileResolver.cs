/*
 * Resolves a profile from an optional conversation id and an optional explicit profile id; the
 * result may be null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public interface IProfileResolver
{
    Task<ResolvedProfile?> ResolveAsync(
        string? conversationId,
        Guid? explicitProfileId = null,
        CancellationToken ct = default);
}
