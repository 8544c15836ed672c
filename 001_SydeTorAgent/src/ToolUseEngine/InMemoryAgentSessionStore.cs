/*
 * Keeps each conversation's message history in an in-process list keyed by conversation id, so
 * history lasts only as long as this object. Every read or write locks that conversation's own
 * list, which serializes work on one conversation while other conversations proceed independently.
 * LoadAsync hands back a copy, so callers cannot change the stored history. The rewriter replaces
 * the text of the newest assistant message that contains a given string.
 */
using System.Collections.Concurrent;
using SydeTor.Agent.Runtime;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class InMemoryAgentSessionStore : IAgentSessionStore, IAgentTranscriptRewriter
{
    private readonly ConcurrentDictionary<string, List<ChatMessage>> _byConversation = new();

    public Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default)
    {
        // Loading an unknown conversation creates an empty bucket and returns an empty list.
        var bucket = _byConversation.GetOrAdd(conversationId, _ => []);
        lock (bucket)
        {
            return Task.FromResult(new List<ChatMessage>(bucket));
        }
    }

    public Task AppendAsync(string conversationId, ChatMessage message, CancellationToken ct = default)
    {
        var bucket = _byConversation.GetOrAdd(conversationId, _ => []);
        lock (bucket)
        {
            bucket.Add(message);
        }

        return Task.CompletedTask;
    }

    public Task AppendRangeAsync(
        string conversationId,
        IReadOnlyList<ChatMessage> messages,
        CancellationToken ct = default)
    {
        var bucket = _byConversation.GetOrAdd(conversationId, _ => []);
        lock (bucket)
        {
            bucket.AddRange(messages);
        }

        return Task.CompletedTask;
    }

    public Task<bool> ReplaceLastAssistantTextAsync(
        string conversationId,
        string matchText,
        string replacementText,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(matchText)) return Task.FromResult(false);
        // An unknown conversation returns false without creating a bucket, unlike the load and
        // append methods.
        if (!_byConversation.TryGetValue(conversationId, out var bucket)) return Task.FromResult(false);
        lock (bucket)
        {
            // The scan runs from newest to oldest, so only the most recent matching assistant
            // message is changed.
            for (var i = bucket.Count - 1; i >= 0; i--)
            {
                var message = bucket[i];
                if (message.Role != ChatRole.Assistant) continue;
                // Text parts are joined with no separator before the ordinal match, so a match can
                // span parts; for example, parts "foo" and "bar" match "obar".
                if (!string.Concat(message.Parts.OfType<TextPart>().Select(p => p.Text)).Contains(matchText, StringComparison.Ordinal)) continue;
                // Non-text parts keep their order, and all text parts collapse into one
                // replacement part appended at the end.
                var parts = message.Parts.Where(p => p is not TextPart).ToList();
                parts.Add(new TextPart(replacementText));
                bucket[i] = new ChatMessage(ChatRole.Assistant, parts);
                return Task.FromResult(true);
            }
        }
        return Task.FromResult(false);
    }
}
