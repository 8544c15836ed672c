/*
 * Defines which scope owns communication authority for a run, and an accessor for the current
 * execution authority. Enter takes an authority and a live-validation callback and returns a
 * disposable. ValidateCurrentAsync checks the current authority asynchronously.
 */
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

/// <summary>Which responsibility owns protected budget and brokered-account authority.</summary>
public enum AgentCommunicationScopeKind
{
    /// <summary>No inbox/calendar/communication authority beyond ordinary profile tools.</summary>
    None,

    /// <summary>An isolated task run with one fixed, brokered account.</summary>
    SelectedAccounts,

    /// <summary>The one trusted live profile 24/7 manager. No scheduled task or program may use this.</summary>
    TrustedProfileWide,
}

public interface IAgentExecutionAuthorityAccessor
{
    AgentExecutionAuthority Current { get; }

    IDisposable Enter(
        AgentExecutionAuthority authority,
        Func<CancellationToken, ValueTask<bool>> validateLive);

    ValueTask<bool> ValidateCurrentAsync(CancellationToken ct);
}
