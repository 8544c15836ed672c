/*
 * Enumerations for agent runtime threads: communication scope, steering kind and steering outcome,
 * thread item kinds, thread and turn status, and route switch status. Every member has an explicit
 * value, so adding or reordering members leaves existing numbers unchanged.
 */
using System.Text.Json.Nodes;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;
using LlmChatMessage = SydeTor.Abstractions.LlmRouting.ChatMessage;

namespace SydeTor.Agent.Runtime;

public enum AgentCommunicationScopeKind
{
    None = 0,
    SelectedAccounts = 1,
    TrustedProfileWide = 2,
    UnknownFailClosed = 3,
}

public enum AgentSteeringKind
{
    TaskCorrection = 0,
    SideQuestion = 1,
}

public enum AgentTurnSteeringStatus
{
    Accepted = 0,
    NoActiveTurn = 1,
    StaleExpectedTurn = 2,
    TurnEnded = 3,
    Rejected = 4,
}

public enum AgentThreadItemKind
{
    TurnStarted = 0,
    TextChunk = 1,
    ReasoningActivity = 2,
    ToolCallStarted = 3,
    ToolCallInputDelta = 4,
    ToolCallCompleted = 5,
    Thinking = 6,
    PermissionRequested = 7,
    TurnCompleted = 8,
    TurnErrored = 9,
    TurnAbandoned = 10,
    SteeringAccepted = 11,
    SteeringApplied = 12,
    SteeringDeferred = 13,
    WorkingContextCompactionStarted = 14,
    WorkingContextCompactionCompleted = 15,
    SteeringDeliveryChanged = 16,
    WorkingContextContinuation = 17,
    AdaptiveReasoningChanged = 18,
    UsageReported = 19,
    RouteSwitchChanged = 20,
}

public enum AgentThreadStatus
{
    Ready = 0,
    Running = 1,
    Faulted = 2,
    /// <summary>
    /// Idle and Failed are aliases with the same values as Ready and Faulted, so they compare
    /// equal. Formatting either value may print either of its two names.
    /// </summary>
    Idle = Ready,
    Failed = Faulted,
}

public enum AgentThreadTurnStatus
{
    Running = 0,
    Completed = 1,
    Failed = 2,
    Abandoned = 3,
    Canceled = 4,
}

public enum RouteSwitchStatus
{
    Queued = 0,
    Applying = 1,
    Applied = 2,
    Held = 3,
    Superseded = 4,
    Cancelled = 5,
    Interrupted = 6,
    Stopped = 7,
    Abandoned = 8,
}
