/*
 * Loads and appends a conversation's chat messages by id, one message or a batch at a time;
 * loading returns a mutable list.
 */
using SydeTor.Abstractions.LlmRouting;
#pragma warning restore SA1200

namespace SydeTor.Agent.ToolUseEngine;

public interface IAgentSessionStore
{
    Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default);
    Task AppendAsync(string conversationId, ChatMessage message, CancellationToken ct = default);
    Task AppendRangeAsync(string conversationId, IReadOnlyList<ChatMessage> messages, CancellationToken ct = default);
}
