/*
 * Rewrites the last assistant text of a conversation, given match and replacement text, and
 * returns a bool.
 */
namespace SydeTor.Agent.Runtime;

public interface IAgentTranscriptRewriter
{
    Task<bool> ReplaceLastAssistantTextAsync(
        string conversationId,
        string matchText,
        string replacementText,
        CancellationToken ct = default);
}
