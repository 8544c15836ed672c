/*
 * Keeps each conversation's messages in memory, keyed by conversation id. Every call first adds an
 * empty list for an unknown id and then locks that list, so loads and appends on one conversation
 * never interleave.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine
{
    /// <summary>
    /// Ephemeral (process-lifetime) transcript store. No durability, no compaction.
    /// </summary>
    public sealed class InMemoryAgentSessionStore : IAgentSessionStore
    {
        private readonly ConcurrentDictionary<string, List<ChatMessage>> _byConversation = new();

        public Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default)
        {
            var list = _byConversation.GetOrAdd(conversationId, _ => new List<ChatMessage>());
            lock (list)
            {
                // Returns a copy taken under the lock, so callers can change or enumerate it
                // without racing later appends; an unknown id yields an empty list.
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
                // Adds the whole batch under one lock, so a concurrent load sees all of it or
                // none.
                list.AddRange(messages);
            }
            return Task.CompletedTask;
        }
    }
}
