namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Initial or replacement reasoning selection for the next bounded model leg.</summary>
public sealed record AdaptiveReasoningChangedEvent(
    Guid DecisionId,
    string Action,
    string Outcome,
    string Reason,
    string? PreviousProvider,
    string? PreviousModel,
    string Provider,
    string Model,
    string Effort) : AgentChatEvent;
