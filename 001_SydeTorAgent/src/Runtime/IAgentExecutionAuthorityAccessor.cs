using System;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;
using LlmChatMessage = SydeTor.Abstractions.LlmRouting.ChatMessage;
using LlmService = SydeTor.Abstractions.LlmRouting.ILlmInferenceService;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Asks the join workload whether the remote non-owner host still has usable authority for a remote
/// call. Implementations must consult the join bridge's own live state (not an offline cache).
/// </summary>
public interface IAgentExecutionAuthorityAccessor
{
    AgentExecutionAuthority? Current { get; }
    /// <summary>
    /// Returns a scope as an IDisposable. Wrap the remote call in using so that the scope ends with
    /// the call.
    /// </summary>
    IDisposable Enter(
        AgentExecutionAuthority authority,
        Func<CancellationToken, ValueTask<bool>> validateLive);
    ValueTask<bool> ValidateCurrentAsync(CancellationToken ct);
}
