using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

// Collapses HOST-SYNTHESISED continuation turns: every continuation except
// the latest is replaced by one short marker, and a run of adjacent earlier
// continuations yields at most one marker. The predicate is an EXACT, ordinal
// text match on single-text user messages; texts that also occur among the
// authentic user texts are never treated as continuations, so authentic user
// content is never erased.
public static class ContinuationPromptCompactor
{
    public const string HistoricalContinuationText =
        "[Earlier host continuation omitted; the latest continuation contains current objective context.]";

    public static List<ChatMessage> Compact(
        IReadOnlyList<ChatMessage> messages,
        IEnumerable<string> hostContinuationTexts,
        IEnumerable<string> authenticUserTexts)
    {
        var hostContinuations = new HashSet<string>(
            hostContinuationTexts, StringComparer.Ordinal);
        // Authentic user texts are removed from the set, so they are never treated as
        // continuations.
        hostContinuations.ExceptWith(authenticUserTexts);
        hostContinuations.Remove(string.Empty);
        // Still returns a new list, so the result never aliases the input.
        if (hostContinuations.Count == 0)
            return messages.ToList();
        static bool SingleTextMatch(
            ChatMessage message, HashSet<string> set)
        {
            // Only user messages with exactly one text part can match. A continuation sent with
            // extra parts is kept as it is.
            if (message.Role != ChatRole.User ||
                message.Parts.Count != 1 ||
                message.Parts[0] is not TextPart text)
                return false;
            return set.Contains(text.Text);
        }
        var continuationMatch = new bool[messages.Count];
        var latestContinuation = -1;
        for (var index = 0; index < messages.Count; index++)
        {
            if (SingleTextMatch(messages[index], hostContinuations))
            {
                continuationMatch[index] = true;
                latestContinuation = index;
            }
        }
        var compacted = new List<ChatMessage>(messages.Count);
        for (var index = 0; index < messages.Count; index++)
        {
            // The latest continuation is always kept in full.
            if (!continuationMatch[index] || index == latestContinuation)
            {
                compacted.Add(messages[index]);
                continue;
            }
            // In a run of adjacent earlier continuations, only the last one becomes a marker. A
            // run directly followed by the latest continuation becomes no marker at all.
            var followsBlockMatch = index + 1 < messages.Count &&
                continuationMatch[index + 1];
            if (!followsBlockMatch)
                compacted.Add(ChatMessage.Text(
                    ChatRole.User, HistoricalContinuationText));
        }
        return compacted;
    }
}
