/*
 * Keeps chat transcripts in process memory, one list per conversation id. Each list is locked for
 * every read and write, so concurrent appends to one conversation never overlap within a single
 * operation.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class InMemoryAgentSessionStore : IAgentSessionStore
{
    private readonly ConcurrentDictionary<string, List<ChatMessage>> _byConversation = new();

    public Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default)
    {
        // Loading an unknown id registers an empty list for it. The returned copy lets callers
        // iterate or change it without holding the lock.
        var list = _byConversation.GetOrAdd(conversationId, _ => new List<ChatMessage>());
        lock (list)
        {
            return Task.FromResult(new List<ChatMessage>(list));
        }
    }

    public Task AppendAsync(string conversationId, ChatMessage message, CancellationToken ct = default)
    {
        var list = _byConversation.GetOrAdd(conversationId, _ => new List<ChatMessage>());
        lock (list)
        {
            list.Add(message);
        }

        return Task.CompletedTask;
    }

    public Task AppendRangeAsync(string conversationId, IReadOnlyList<ChatMessage> messages, CancellationToken ct = default)
    {
        var list = _byConversation.GetOrAdd(conversationId, _ => new List<ChatMessage>());
        lock (list)
        {
            // The whole range is added under one lock, so a concurrent load sees either all of
            // these messages or none.
            list.AddRange(messages);
        }

        return Task.CompletedTask;
    }
}
