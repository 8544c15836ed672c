/*
 * Per-turn input handed to the tool-use engine: conversation history, the agent profile snapshot,
 * the tools offered and those discoverable later, routing and recovery choices, and workspace
 * object context. Only ConversationId, Profile, Transcript and Tools are required; every other
 * member falls back to null, false or a stated default. Members marked JsonIgnore hold callbacks,
 * services or lease tokens that System.Text.Json leaves out, so a deserialized session comes back
 * without them.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Abstractions.Ontology;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Runtime;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class AgentSession
{
    /// <summary>
    /// The observation and the dispatch-check delegate are runtime-only, so both are dropped from
    /// JSON and are null after a round trip.
    /// </summary>
    [JsonIgnore]
    public ContextAttemptObservation? ContextObservation { get; init; }

    [JsonIgnore]
    public Func<CancellationToken, Task<string>>? CheckContextDispatchAsync { get; init; }
    public AgentRouteSwitchBoundary? RouteSwitch { get; init; }
    public Guid? GoalId { get; init; }
    /// <summary>
    /// Neither the lease token nor the mailbox is serialized; a persisted session keeps GoalId but
    /// not these.
    /// </summary>
    [JsonIgnore] public string? GoalMessageLeaseToken { get; init; }
    [JsonIgnore] public IGoalMailbox? GoalMailbox { get; init; }
    public AgentVisionRecovery? VisionRecovery { get; init; }
    public bool DisableRouteFallback { get; init; }
    /// <summary>Internal context recovery (prepare_context / before_compaction / <see cref="SessionCompactPolicy"/>): 先 digest→page-out，再 wire compact，最后才动 transcript。不改变面向用户的压缩策略。</summary>
    public bool CompactWorkingContextFirst { get; init; }
    public bool RequireCorrelatedToolResults { get; init; }

    /// <summary>Ensures every tool call declared its closed-world arguments
    /// contract before dispatch; undeclared actions may observe only.</summary>
    public bool RequireDeclaredToolArguments { get; init; }
    public AgentProcedureContext? ProcedureContext { get; init; }
    public LlmModelRequest? ModelRequest { get; init; }
    public LocalInferenceRoute? LocalInferenceRoute { get; init; }

    public required string ConversationId { get; init; }
    public string? TurnId { get; init; }
    [JsonIgnore]
    internal Action<ModelScoutProgress, int?>? ModelScoutProgress { get; init; }
    public bool UserRequestAuthorized { get; init; }

    public AgentRepairAuthority RepairAuthority { get; init; }

    public required AgentProfileSnapshot Profile { get; init; }
    /// <summary>
    /// A mutable List rather than a read-only view, so code holding the session can append to or
    /// trim the same history in place; init fixes only the reference.
    /// </summary>
    public required List<SydeTor.Abstractions.LlmRouting.ChatMessage> Transcript { get; init; }
    public required IReadOnlyList<ToolDescriptor> Tools { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a session built without it has no discoverable tools instead
    /// of a null list.
    /// </summary>
    public IReadOnlyList<ToolDescriptor> DiscoverableTools { get; init; } = Array.Empty<ToolDescriptor>();
    public bool RequireFirstToolCall { get; init; }
    /// <summary>
    /// Independent of RequireFirstToolCall; nothing here ties this id to an entry in Tools.
    /// </summary>
    public string? RequiredFirstToolId { get; init; }
    public bool InvokeSoleReadOnlyToolOnFirstMiss { get; init; }
    public Func<CancellationToken, Task<IReadOnlyList<ToolDescriptor>>>? RefreshDiscoverableToolsAsync { get; init; }
    public CurrentTurnContext? TurnContext { get; init; }
    /// <summary>
    /// Receives the tool descriptor, an untyped arguments object and a cancellation token, and
    /// returns the delegation decision asynchronously; null when no delegated check is supplied.
    /// </summary>
    public Func<
        ToolDescriptor,
        object,
        CancellationToken,
        Task<ToolDelegationDecision>>? AuthorizeDelegatedToolAsync { get; init; }
    /// <summary>
    /// Background unless set, so a session is non-interactive by default.
    /// </summary>
    public LlmInteractivity Interactivity { get; init; } = LlmInteractivity.Background;
    public IAgentTurnSteeringSource? SteeringSource { get; init; }

    /// <summary>Receiver-authored working-set state (desired state) that is rendered into
    /// and tracked against every model request. Null = layer disabled.</summary>
    public WorkingContextState? WorkingContext { get; init; }

    /// <summary>Authored cognition policy applied to this run. Equivalent
    /// declarations on every surface; null on models without an Adaptive layer.</summary>
    public AdaptiveAgentContext? AdaptiveReasoning { get; init; }

    /// <summary>Agent-declared L3 routing demand. Null for agent-chat bindings and
    /// Tools. System/Internal demands are never authored by an agent.</summary>
    public LlmTaskDemand? RoutingDemand { get; init; }

    /// <summary>The fixed ontology object stamped by a workspace-conditioned
    /// Agent. Null for the base binding and Tools.</summary>
    public ObjectRef? ActiveObjectRef { get; init; }

    /// <summary>Turn-scoped authored-view authority. Null fails closed: the
    /// object remains available, but no authored view, media, or guidance
    /// crosses into context.</summary>
    [JsonIgnore]
    public IObjectViewProvider? ObjectViewProvider { get; init; }

    /// <summary>Turn-scoped authored-rule authority. Null fails closed: the
    /// object remains available, but no conditional guidance is injected.</summary>
    [JsonIgnore]
    public IObjectRuleEvaluator? ObjectRuleEvaluator { get; init; }

    /// <summary>Whether the current commandless ToolResult turn may return definitive
    /// text. Do not default this from tool iteration: the first authored-catalog
    /// invocation can also be an empty-workspace exception path.</summary>
    public bool AllowToolResultFinalAnswer { get; init; } = true;
}
