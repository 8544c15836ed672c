using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>The user message was appended to the session transcript.</summary>
public sealed record UserMessageAppendedEvent(ChatMessage Message) : AgentChatEvent;

/// <summary>Assistant text produced by the model.</summary>
public sealed record AssistantTextEvent(string Text) : AgentChatEvent;

/// <summary>A short progress note from the engine (for example while a tool runs).</summary>
public sealed record AgentStatusEvent(string Text) : AgentChatEvent;

/// <summary>Reasoning text the provider returned beside the answer.</summary>
public sealed record AssistantReasoningEvent(string Text) : AgentChatEvent;

/// <summary>A tool call is about to be dispatched.</summary>
public sealed record ToolCallStartedEvent(string Id, string Name, JsonObject? Input) : AgentChatEvent
{
    public ToolDispatchPlan? DispatchPlan { get; init; }
}

/// <summary>A tool call finished; Result is the text handed back to the model.</summary>
public sealed record ToolCallCompletedEvent(string Id, string Name, string Result, bool IsError) : AgentChatEvent
{
    /// <summary>Null when the engine did not time the call.</summary>
    public TimeSpan? Elapsed { get; init; }
    public bool WasDispatched { get; init; }
    public bool LocalProcessCompleted { get; init; }
    public bool WorkspaceChangeObserved { get; init; }
    public bool PermissionDeniedByUser { get; init; }
    public ToolDispatchPlan? DispatchPlan { get; init; }
}

/// <summary>A steering message was folded into the running turn.</summary>
public sealed record SteeringAppliedEvent(string SteeringId) : AgentChatEvent;
