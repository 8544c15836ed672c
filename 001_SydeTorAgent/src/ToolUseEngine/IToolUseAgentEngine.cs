using SydeTor.Abstractions.LlmRouting;
#pragma warning restore SA1200

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Both overloads stream events for one turn; the string overload takes plain text, the other a
/// full ChatMessage.
/// </summary>
public interface IToolUseAgentEngine
{
    /// <summary>Streams a full agent turn as events.</summary>
    IAsyncEnumerable<AgentChatEvent> RunAsync(AgentSession session, string userMessage, CancellationToken ct = default);

    /// <summary>Streams a full agent turn with structured user message content.</summary>
    IAsyncEnumerable<AgentChatEvent> RunAsync(AgentSession session, ChatMessage userMessage, CancellationToken ct = default);
}
