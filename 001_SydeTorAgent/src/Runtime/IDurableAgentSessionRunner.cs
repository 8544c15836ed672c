using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Skills;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;
using LlmChatMessage = SydeTor.Abstractions.LlmRouting.ChatMessage;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Runs a single tool-using model over a durable thread. It wraps the existing engine instead of
/// replacing it, so one model keeps direct authority at every turn and every connected tool is
/// evaluated against the same owner profile and workspace state.
/// </summary>
public interface IDurableAgentSessionRunner
{
    /// <summary>
    /// Plain-text overload. The LlmChatMessage overload also carries user images and serves
    /// coordinator-composed turns. Both take the same session and turn settings and stream
    /// AgentChatEvent values.
    /// </summary>
    IAsyncEnumerable<AgentChatEvent> RunAsync(
        AgentSession session,
        string userMessage,
        DurableAgentSessionTurn turn,
        CancellationToken ct = default);

    /// <summary>
    /// Runs a turn composed by a workload coordinator. Callers can supply user images and may set
    /// <see cref="DurableAgentSessionTurn.PlanOnly"/> for a side conversation that must not act.
    /// </summary>
    IAsyncEnumerable<AgentChatEvent> RunAsync(
        AgentSession session,
        LlmChatMessage userMessage,
        DurableAgentSessionTurn turn,
        CancellationToken ct = default);
}
