/*
 * Chat events that report a working-context compaction starting, its finished sizes and counts,
 * and a continuation with its generation, mode and reason.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed record WorkingContextCompactionStartedEvent(
    WorkingContextCompactionReason Reason,
    int OriginalCharacters) : AgentChatEvent;

public sealed record WorkingContextCompactionCompletedEvent(
    WorkingContextCompactionReason Reason,
    int OriginalCharacters,
    int CompactedCharacters,
    int CompactedMessageCount,
    bool UsedDeterministicFallback,
    bool Applied = true) : AgentChatEvent
{
    /// <summary>
    /// Clamped at zero, so a compaction that grew the text reports nothing reclaimed: 1000 original
    /// and 1200 compacted gives 0, not -200.
    /// </summary>
    public int ReclaimedCharacters => Math.Max(0, OriginalCharacters - CompactedCharacters);
}

public sealed record WorkingContextContinuationEvent(
    long Generation,
    string Mode,
    string Reason) : AgentChatEvent;
