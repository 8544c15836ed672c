/*
 * Declares the item kinds recorded on an agent thread timeline, covering turns, text, tool calls,
 * steering, context compaction and usage. Also declares thread and turn statuses, tool call
 * presentation states, and a reader that loads a tool call's payload from its header.
 */
using SydeTor.Agent.Controllers;
using SydeTor.Agent.Defects;
using SydeTor.Agent.Development;
using SydeTor.Agent.Routing;
using SydeTor.Agent.WorkspaceData;
using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.Runtime;

public enum AgentThreadItemKind
{
    TurnStarted, TextChunk, ReasoningActivity,
    ToolCallStarted, ToolCallInputDelta, ToolCallCompleted,
    Thinking, PermissionRequested,
    TurnCompleted, TurnErrored, TurnAbandoned,
    SteeringAccepted, SteeringApplied, SteeringDeferred,
    WorkingContextCompactionStarted, WorkingContextCompactionCompleted,
    SteeringDeliveryChanged, WorkingContextContinuation, AdaptiveReasoningChanged, UsageReported
}

public enum AgentThreadStatus { Ready, Running, Faulted }

public enum AgentThreadTurnStatus { Running, Completed, Failed, Abandoned }

public interface IToolCallPresentationPayloadReader
{
    Task<ToolCallPresentationPayload> ReadToolCallPayloadAsync(
        ToolCallPresentationHeader header, CancellationToken ct = default);
}

public enum ToolCallPresentationState { Unknown, Completed, Failed }
