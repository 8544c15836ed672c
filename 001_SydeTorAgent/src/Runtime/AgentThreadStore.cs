/*
 * Vocabulary for stored agent threads. Item kinds cover what a turn records as it streams: text,
 * reasoning, tool calls, permissions, steering, compaction, usage, route switches and three turn
 * endings. Thread and turn statuses complete the set.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Members have no explicit numbers, so each takes its position. Inserting one in the middle
/// renumbers every later member, which matters wherever the numeric value is stored.
/// </summary>
public enum AgentThreadItemKind
{
    TurnStarted,
    TextChunk,
    /// <summary>A sanitized reasoning-phase signal; it is stored, but omitted from
    /// ordinary user-transcript reconstruction unless a future surface chooses to
    /// render reasoning explicitly.</summary>
    ReasoningActivity,
    ToolCallStarted,
    ToolCallInputDelta,
    ToolCallCompleted,
    Thinking,
    PermissionRequested,
    TurnCompleted,
    TurnErrored,
    TurnAbandoned,
    SteeringAccepted,
    SteeringApplied,
    SteeringDeferred,
    WorkingContextCompactionStarted,
    WorkingContextCompactionCompleted,
    /// <summary>Deferred steering delivery changed without recording acceptance text.</summary>
    SteeringDeliveryChanged,
    WorkingContextContinuation,
    AdaptiveReasoningChanged,
    /// <summary>Provider token and cache facts for one stateless request.</summary>
    UsageReported,
    RouteSwitchChanged,
}

public enum AgentThreadStatus { Ready, Running, Faulted }

public enum AgentThreadTurnStatus { Running, Completed, Failed, Abandoned }
