/*
 * Declares an execution authority accessor that exposes the current authority, enters a new one
 * with a live-validation callback and returns a disposable, and validates the current authority.
 * Also declares a tool delegation authorizer and the remote reach kinds.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Instructions;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Agent.Workflows;
using SydeTor.Agent.WorkspaceData;

namespace SydeTor.Agent.Runtime;

public interface IAgentExecutionAuthorityAccessor
{
    AgentExecutionAuthority? Current { get; }
    IDisposable Enter(AgentExecutionAuthority authority,
        Func<CancellationToken, ValueTask<bool>> validateLive);
    ValueTask<bool> ValidateCurrentAsync(CancellationToken ct);
}

public interface IAgentToolDelegationAuthorizer
{
    Task<ToolDelegationDecision> AuthorizeAsync(ToolDescriptor tool, object input, CancellationToken ct);
}

public enum RemoteToolReach { ConnectedProfile, LocalAppControl }
