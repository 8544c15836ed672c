/*
 * Defines two agent chat events, a snapshot of an agent profile's routing settings and limits, and
 * the per-turn session object that carries that profile together with the transcript, tools and
 * optional callbacks. An errored event can carry a failure category, from which it decides whether
 * an operator must step in. The session aggregates the profile, the conversation state and
 * delegates supplied by the caller. Its members marked JsonIgnore are left out when the session is
 * serialized with System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.ToolUseEngine;

public sealed record ErroredEvent(string Message)
    : AgentChatEvent
{
    /// <summary>
    /// When no category is set, RequiresAttention is false, because null matches neither pattern.
    /// </summary>
    public LlmFailureCategory? FailureCategory { get; init; }

    /// <summary>
    /// True only for categories where the operator must repair host
    /// state (missing secret, stale OAuth) before the runtime can succeed:
    /// <see cref="LlmFailureCategory.Authentication"/> and
    /// <see cref="LlmFailureCategory.Authorization"/>.
    /// </summary>
    public bool RequiresAttention =>
        FailureCategory is LlmFailureCategory.Authentication
            or LlmFailureCategory.Authorization;
}

/// <summary>
/// Wraps a steering delivery receipt so it can flow through the same event stream as the other chat
/// events.
/// </summary>
public sealed record SteeringDeliveryChangedEvent(
    ChatSteeringDeliveryEvent Receipt)
    : AgentChatEvent;

public sealed record AgentProfileSnapshot
{
    /// <summary>
    /// Defaults to "agent-chat" unless an initializer supplies another routing function type.
    /// </summary>
    public string RoutingFunctionType
    {
        get;
        init;
    } = "agent-chat";

    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string SystemPrompt { get; init; }
    public required IReadOnlyList<string> EnabledToolIds { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public string? ReasoningEffort { get; init; }
    public int? MaxOutputTokens { get; init; }
    public LlmOverrideProvenance RouteProvenance { get; init; }
        = LlmOverrideProvenance.Default;

    /// <summary>
    /// This and the other integer limits without initializers start at 0 when not set.
    /// </summary>
    public int MaxIterations { get; init; }
    /// <summary>
    /// Defaults to Timeout.InfiniteTimeSpan, so a profile has no hard deadline unless one is
    /// supplied.
    /// </summary>
    public TimeSpan HardTimeout { get; init; } = Timeout.InfiniteTimeSpan;
    public int MaxTranscriptMessages { get; init; }
    /// <summary>
    /// The default is 1 * 1024 * 1024 = 1,048,576 bytes, one eighth of the default request cap
    /// below.
    /// </summary>
    public int MaxToolResultBytes { get; init; } = 1 * 1024 * 1024;
    /// <summary>
    /// The default is 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    public int MaxRequestBytes { get; init; } = 8 * 1024 * 1024;
    public int MaxCumulativeTokens { get; init; }
}

public sealed class AgentSession
{
    public bool AllowToolResultFinalAnswer { get; init; } = true;

    public IReadOnlyList<ToolDescriptor> DiscoverableTools { get; init; } =
        Array.Empty<ToolDescriptor>();

    /// <summary>
    /// Marked JsonIgnore, like the delegates, lease token and mailbox below, so these runtime-only
    /// values drop out of serialized session data.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ContextAttemptObservation? ContextObservation { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public Func<CancellationToken, Task<string>>? CheckContextDispatchAsync { get; init; }
    public AgentRouteSwitchBoundary RouteSwitch { get; init; }
    public Guid? GoalId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string? GoalMessageLeaseToken { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public SydeTor.Agent.Communication.IGoalMailbox? GoalMailbox { get; init; }
    public AgentVisionRecovery VisionRecovery { get; init; }
    public bool DisableRouteFallback { get; init; }

    public bool CompactWorkingContextFirst { get; init; }

    public bool RequireCorrelatedToolResults { get; init; }

    public bool RequireDeclaredToolArguments { get; init; }

    public SydeTor.Agent.Procedures.AgentProcedureContext? ProcedureContext { get; init; }

    public LlmModelRequest? ModelRequest { get; init; }

    public LocalInferenceRoute? LocalInferenceRoute { get; init; }
    public required string ConversationId { get; init; }
    public string? TurnId { get; init; }

    /// <summary>
    /// Internal visibility limits this progress callback to code in the same assembly.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal Action<ModelScoutProgress, int?>? ModelScoutProgress { get; init; }

    public bool UserRequestAuthorized { get; init; }

    public AgentRepairAuthority? RepairAuthority { get; init; }
    public required AgentProfileSnapshot Profile { get; init; }
    /// <summary>
    /// This is a mutable List rather than a read-only list, so code that holds the session can
    /// append messages to it during the turn.
    /// </summary>
    public required List<ChatMessage> Transcript { get; init; }
    public required IReadOnlyList<ToolDescriptor> Tools { get; init; }
    public bool RequireFirstToolCall { get; init; }

    public string? RequiredFirstToolId { get; init; }

    public bool InvokeSoleReadOnlyToolOnFirstMiss { get; init; }

    public Func<CancellationToken,
        Task<IReadOnlyList<ToolDescriptor>>>? RefreshDiscoverableToolsAsync { get; init; }
    public CurrentTurnContext? TurnContext { get; init; }

    public Func<ToolDescriptor, object?, CancellationToken, Task<ToolDelegationDecision>>?
        AuthorizeDelegatedToolAsync { get; init; }

    public IAgentTurnSteeringSource? SteeringSource { get; init; }

    public WorkingContextState WorkingContext { get; init; }
    public AdaptiveAgentContext? AdaptiveReasoning { get; init; }
    /// <summary>
    /// Defaults to Interactive unless the caller sets another interactivity level.
    /// </summary>
    public LlmInteractivity Interactivity { get; init; }
        = LlmInteractivity.Interactive;
    public LlmTaskDemand RoutingDemand { get; init; }
}
