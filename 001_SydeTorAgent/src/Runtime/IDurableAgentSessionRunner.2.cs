using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Admission;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Router;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// A turn whose acceptance, cancellation, partner completion, terminal durability,
/// and protected side effects are owned by a durable runtime.
/// </summary>
public interface IDurableAgentSessionRunner
{
    /// <summary>
    /// The two overloads differ only in whether the user message is plain text or a ChatMessage.
    /// </summary>
    IAsyncEnumerable<AgentChatEvent> RunAsync(
        AgentSession session, string userMessage, DurableAgentSessionTurn turn,
        CancellationToken ct = default);

    IAsyncEnumerable<AgentChatEvent> RunAsync(
        AgentSession session, ChatMessage userMessage, DurableAgentSessionTurn turn,
        CancellationToken ct = default);
}
