/*
 * Records for asking that working-context entries be summarized under a character cap, and for
 * reporting the compacted messages with their sizes before and after.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed record WorkingContextSummarizationRequest(
    IReadOnlyList<WorkingContextSourceEntry> Entries,
    int MaxSummaryCharacters,
    WorkingContextReplayPrefix? Replay = null)
{
    public int? MaxOutputTokens { get; init; }
}

public sealed record WorkingContextCompactionResult(
    IReadOnlyList<ChatMessage> Messages,
    WorkingContextSnapshot Snapshot,
    int OriginalCharacters,
    int CompactedCharacters,
    int CompactedMessageCount,
    bool UsedDeterministicFallback)
{
    /// <summary>
    /// Clamped at zero: 800 original and 900 compacted characters gives 0, not -100.
    /// </summary>
    public int ReclaimedCharacters => Math.Max(0, OriginalCharacters - CompactedCharacters);
}
