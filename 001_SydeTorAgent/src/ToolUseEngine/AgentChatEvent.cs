/*
 * Event records a chat turn can emit, all deriving from AgentChatEvent so consumers can
 * pattern-match on the concrete kind.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.ToolUseEngine;

public sealed record RouteSwitchBoundaryEvent(RouteSwitchReceipt Receipt) : AgentChatEvent;

public sealed record RouteContinuationHeldEvent(string Reason) : AgentChatEvent;

public sealed record FinishedEvent(string FinalText) : AgentChatEvent;

public sealed record ErroredEvent(string Message) : AgentChatEvent
{
    public LlmFailureCategory? FailureCategory { get; init; }
    public bool IsRoutePolicyBlocked { get; init; }
    /// <summary>
    /// True only for authentication/scope or routing-policy-blocked failures; a null
    /// FailureCategory gives false, and IsRoutePolicyBlocked is not consulted here.
    /// </summary>
    public bool RequiresAttention =>
        FailureCategory is LlmFailureCategory.AuthenticationOrScope
            or LlmFailureCategory.RoutingPolicyBlocked;
}

public sealed record SteeringDeliveryChangedEvent(
    ChatSteeringDeliveryEvent Receipt) : AgentChatEvent;
