using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public static class TranscriptToolResultRepair
{
    /// <summary>
    /// A negative fromIndex is treated as zero. A result counts wherever it appears in the scanned
    /// range, even before its request.
    /// </summary>
    public static IReadOnlyList<ToolUsePart> FindUnresolvedToolUses(
        IReadOnlyList<ChatMessage> transcript,
        int fromIndex = 0)
    {
        var resolved = new HashSet<string>(StringComparer.Ordinal);
        var uses = new List<ToolUsePart>();
        for (var index = Math.Max(0, fromIndex); index < transcript.Count; index++)
        {
            foreach (var part in transcript[index].Parts)
            {
                switch (part)
                {
                    case ToolUsePart use:
                        uses.Add(use);
                        break;
                    case ToolResultPart result:
                        // A null id becomes the empty string, so a null-id result resolves any
                        // null-id request.
                        resolved.Add(result.ToolUseId ?? string.Empty);
                        break;
                }
            }
        }

        // Unresolved requests keep their transcript order, and a request that appears twice is
        // listed twice.
        return uses.Where(use => !resolved.Contains(use.Id ?? string.Empty)).ToList();
    }

    public static IReadOnlyList<ChatMessage> AppendMissingToolResults(
        IList<ChatMessage> transcript,
        int fromIndex,
        string placeholder)
    {
        // The scan runs on a copied list, so the messages added below do not affect it.
        var unresolved = FindUnresolvedToolUses(transcript.ToList(), fromIndex);
        // With nothing unresolved, the transcript is left unchanged.
        if (unresolved.Count == 0)
            return Array.Empty<ChatMessage>();

        var repaired = new List<ChatMessage>(unresolved.Count);
        foreach (var use in unresolved)
        {
            // Each unresolved request gets its own tool message holding one error result with the
            // placeholder text.
            var message = new ChatMessage(
                ChatRole.Tool,
                new[]
                {
                    new ToolResultPart(
                        use.Id ?? string.Empty,
                        placeholder,
                        IsError: true)
                });
            // The message is added to the caller's transcript and also returned, so the caller
            // receives only the new messages.
            transcript.Add(message);
            repaired.Add(message);
        }

        return repaired;
    }
}
