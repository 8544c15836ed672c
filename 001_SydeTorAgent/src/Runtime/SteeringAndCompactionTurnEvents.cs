/*
 * Declares three turn events that report a deferred steering message and the start and finish of
 * working-context compaction, each passing its turn id to the base TurnEvent.
 */
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

public sealed record TurnSteeringDeferred(string TurnId, string SteeringId, string Message, string Reason) : TurnEvent(TurnId);

public sealed record WorkingContextCompactionStarted(string TurnId, WorkingContextCompactionReason Reason, int OriginalCharacters) : TurnEvent(TurnId);

public sealed record WorkingContextCompactionCompleted(string TurnId, WorkingContextCompactionReason Reason, int OriginalCharacters, int CompactedCharacters, int CompactedMessageCount, bool UsedDeterministicFallback, bool Applied) : TurnEvent(TurnId)
{
    /// <summary>
    /// Clamped at zero, so if compaction grew the text (original 100, compacted 120), this reports
    /// 0 instead of -20.
    /// </summary>
    public int ReclaimedCharacters => Math.Max(0, OriginalCharacters - CompactedCharacters);
}
