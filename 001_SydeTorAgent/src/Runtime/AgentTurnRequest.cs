using System.Text.Json.Serialization;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Sealed record with init-only members: a `with` copy shares the same lists and delegates. Value
/// equality compares those lists and delegates by reference, so two requests with equal contents
/// but separate Images lists are not equal.
/// </summary>
public sealed record AgentTurnRequest
{
    /// <summary>
    /// This and the other JsonIgnore members are left out of JSON by System.Text.Json in both
    /// directions. Incoming payloads cannot set them, so they can be set only in code.
    /// </summary>
    [JsonIgnore]
    public ContextAttemptObservation? ContextObservation { get; init; }

    [JsonIgnore]
    public Func<CancellationToken, Task<string?>>? CheckTurnAdmissionAsync { get; init; }

    [JsonIgnore]
    public AgentRouteSwitchBoundary? RouteSwitch { get; init; }

    [JsonIgnore]
    public bool HostToolsWithheld { get; init; }

    /// <summary>
    /// Serialized, unlike the lease token below, which can be set only in code.
    /// </summary>
    public Guid? GoalId { get; init; }

    [JsonIgnore]
    public string? GoalMessageLeaseToken { get; init; }

    [JsonIgnore]
    public IHostToolCompletionBarrier? HostCompletionBarrier { get; init; }

    [JsonIgnore]
    public Communication.IGoalMailbox? GoalMailbox { get; init; }

    [JsonIgnore]
    public AgentVisionRecovery? VisionRecovery { get; init; }

    public AgentTurnExecutionLimits? ExecutionLimits { get; init; }

    public Procedures.AgentProcedureContext? ProcedureContext { get; init; }

    public Procedures.AgentProcedureJob? ProcedureJob { get; init; }

    [JsonIgnore]
    public Func<CancellationToken, Task<Procedures.AgentProcedureCurrentAuthority?>>?
        RefreshProcedureAuthorityAsync { get; init; }

    [JsonIgnore]
    public Learning.AgentRoutineLearningTurnScope? RoutineLearningTurnScope { get; init; }

    public SydeTor.Abstractions.LlmRouting.LlmModelRequest? ModelRequest { get; init; }

    public SydeTor.Abstractions.LlmRouting.LocalInferenceRoute? LocalInferenceRoute { get; init; }

    /// <summary>
    /// required makes object initializers and System.Text.Json deserialization fail when the member
    /// is absent. It does not by itself reject an empty value.
    /// </summary>
    public required string ConversationId { get; init; }

    public required string UserMessage { get; init; }

    /// <summary>
    /// Kept out of JSON, so a payload can set UserMessage but never this authenticated copy.
    /// </summary>
    [JsonIgnore]
    public string? AuthenticatedOriginalUserMessage { get; init; }

    [JsonIgnore]
    public string? SystemPromptSupplement { get; init; }

    /// <summary>
    /// Required at construction and in deserialization, but a null value is still possible. The
    /// derived scope properties below treat null as AgentCommunicationScope.None.
    /// </summary>
    public required AgentCommunicationScope CommunicationScope { get; init; }

    public Guid? ProfileIdOverride { get; init; }
    public string? ProviderOverride { get; init; }
    public string? ModelOverride { get; init; }

    /// <summary>
    /// Owner declaration for Provider/Model drafts. Null when neither draft
    /// field is present. The tool-runtime conversation caller is the only
    /// producer of a non-null value; its translated route context is no longer
    /// read here because route policy exposes no such input.
    /// </summary>
    public SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance?
        RouteOverrideProvenance { get; init; }

    /// <summary>
    /// Advisory human/agent interactivity for this route request; no policy
    /// is widened by this value alone.
    /// </summary>
    public SydeTor.Abstractions.LlmRouting.LlmInteractivity? RoutingInteractivity
    {
        get;
        init;
    }

    /// <summary>
    /// Optional reasoning-effort hint translated by the route and lease
    /// verifier to a capability that statically proves its delivery. Absent
    /// capability becomes an exact lease obligation, not a prompt or no-op
    /// model-adapter default hint.
    /// </summary>
    public string? ReasoningEffort { get; init; }

    /// <summary>
    /// Fail closed when the requested Provider/Model cannot be routed or delivered;
    /// do not broaden the search to either a different Profile or provider while
    /// preserving the requested model identifier.
    /// </summary>
    public bool DisableRouteFallback { get; init; }

    public bool CompactWorkingContextFirst { get; init; }

    /// <summary>
    /// Legacy single-image input, read only through EffectiveImages. It contributes an attachment
    /// only when Images has no entries and both this and ImageMediaType are non-empty.
    /// </summary>
    public string? ImageBase64 { get; init; }

    /// <summary>
    /// Must be non-empty together with ImageBase64, or the pair contributes nothing.
    /// </summary>
    public string? ImageMediaType { get; init; }

    public IReadOnlyList<TurnImageAttachment>? Images { get; init; }

    public IReadOnlyList<TurnImageDescription>? ImageDescriptions { get; init; }

    /// <summary>
    /// Images wins whenever it has at least one entry, and the legacy pair is then ignored.
    /// Example: Images null or empty with ImageBase64 and ImageMediaType both set yields one
    /// attachment; with only ImageBase64 set it yields an empty list. The result is never null.
    /// </summary>
    public IReadOnlyList<TurnImageAttachment> EffectiveImages =>
        Images is { Count: > 0 } images
            ? images
            : !string.IsNullOrEmpty(ImageBase64) && !string.IsNullOrEmpty(ImageMediaType)
                ? [new TurnImageAttachment(ImageBase64, ImageMediaType)]
                : [];

    public IReadOnlyList<TurnFileAttachment>? Files { get; init; }

    /// <summary>
    /// Never null: a missing Files list reads as an empty list.
    /// </summary>
    public IReadOnlyList<TurnFileAttachment> EffectiveFiles => Files ?? [];

    /// <summary>
    /// required only forces assignment, so CommunicationScope can still be null here. A null scope
    /// is read as AgentCommunicationScope.None instead of throwing, and yields that scope's allowed
    /// source accounts. A trusted profile-wide scope yields null: no account restriction.
    /// </summary>
    public IReadOnlySet<Guid>? AllowedSourceAccountIds =>
        (CommunicationScope ?? AgentCommunicationScope.None).ToAllowedSourceAccountIds();

    public CurrentViewSnapshot? CurrentView { get; init; }

    public SydeTor.Abstractions.LlmRouting.LlmTaskDemand? RoutingDemand { get; init; }

    /// <summary>
    /// Same null fallback as AllowedSourceAccountIds, so a null scope reports the None scope's
    /// flag.
    /// </summary>
    public bool CommunicationScopeExplicitlyWidened =>
        (CommunicationScope ?? AgentCommunicationScope.None).ExplicitlyWidened;

    /// <summary>
    /// Same null fallback to AgentCommunicationScope.None as the members above.
    /// </summary>
    public bool CommunicationScopeUserInitiated =>
        (CommunicationScope ?? AgentCommunicationScope.None).UserInitiated;

    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    /// <summary>
    /// Internal authority for a direct Agent execution caller. This value must
    /// be verified by the caller before it is placed in the request; it never
    /// expands the caller's own scope.
    /// </summary>
    public string? ActingAgentId { get; init; }

    /// <summary>
    /// Host-created execution marker for a non-human Agent turn. This is not
    /// user permission and is not accepted from external metadata, so a human
    /// turn can never switch into unattended behavior through this record.
    /// </summary>
    public bool UnattendedAgentTurn { get; init; }

    /// <summary>
    /// Narrow, host-owned repair clearance for an unattended recovery turn.
    /// External callers never construct this authority.
    /// </summary>
    public AgentRepairAuthority? RepairAuthority { get; init; }

    /// <summary>
    /// Internal recovery authority for a deleted or unavailable mission.
    /// Materialized from one authenticated agent and goal message; it is never
    /// deserialized from external input.
    /// </summary>
    public Guid? MissionObjectiveId { get; init; }

    /// <summary>
    /// Mission turn whose durable effect state must be replayed from events.
    /// </summary>
    public bool ReconstructMissionContext { get; init; }

    /// <summary>
    /// Optional per-turn execution context selected before any model or
    /// tool-runtime entry. Null preserves the exact legacy execution path;
    /// present but non-executable work fails closed. External callers may
    /// construct the value, but v1 never copies it from the incoming request.
    /// </summary>
    public SydeTor.Agent.ToolUseEngine.AdaptiveAgentContext? AdaptiveReasoning { get; init; }

    /// <summary>
    /// Host-owned working-context authority. Runtime validates this against the
    /// supplied profile and route before any context source is materialized.
    /// </summary>
    public SydeTor.Agent.ToolUseEngine.WorkingContextAuthority? WorkingContextAuthority
    {
        get;
        init;
    }

    /// <summary>
    /// Immutable observation manifest produced before repository projection.
    /// A supplied manifest must cover every compatible observed world-state
    /// branch, including zero observations; omitting it preserves legacy
    /// object-set observation behavior.
    /// </summary>
    public IReadOnlyList<SydeTor.Agent.Continual.MissionObservedState> WorkingContextObservedStates
    {
        // Defaults to an empty list, so an omitted value reads as empty instead of null unless a
        // caller assigns null explicitly.
        get;
        init;
    } = [];

    public Func<CancellationToken, Task<SydeTor.Agent.ToolUseEngine.WorkingContextAuthority?>>?
        RefreshWorkingContextAuthorityAsync { get; init; }

    public Func<
        CancellationToken,
        Task<IReadOnlyList<SydeTor.Agent.Continual.MissionObservedState>?>
    >?
        RefreshWorkingContextObservedStatesAsync
    { get; init; }

    public Func<IReadOnlyList<string>, CancellationToken, Task<bool>>?
        ValidateWorkingContextSourceCallsAsync { get; init; }

    public string? WorkspaceRoot { get; init; }

    /// <summary>
    /// Durable mission admission generation. A caller supplying a value also
    /// supplies every authority required to account for that attempt.
    /// </summary>
    public int MissionAttempt { get; init; }

    /// <summary>
    /// Host-owned reference for the resolved autonomous budget. It is opaque to
    /// this layer and must not be interpreted by external request data.
    /// </summary>
    public string? MissionBudgetReference { get; init; }

    /// <summary>
    /// Effective mission resources. Workspace-target mutations require this
    /// authority and are authorized independently of derived project ids.
    /// </summary>
    public SydeTor.Agent.Continual.MissionAuthority? MissionResources { get; init; }

    /// <summary>
    /// Writes permission authority records. Policy preceding reservation
    /// schedules one of these; otherwise its result precedes reservation.
    /// Omitting this function produces no durable record. Bounded-start ordering
    /// belongs to the admission caller, not to this request type.
    /// </summary>
    public Func<
        string,
        bool,
        CancellationToken,
        Task
    >?
        RecordMissionPermissionAttempt
    { get; init; }

    /// <summary>
    /// Trusted mission intent copied from admission and updates. It is not
    /// capability by itself; absence (including blank) objectively narrows the
    /// exposure without claiming to express a subtract-only model policy.
    /// </summary>
    public string? MissionOriginalUserIntent { get; init; }

    /// <summary>
    /// Host recheck for a created request. A caller accepting a verified real
    /// external context declares that authority only with this recheck; absence
    /// fails closed.
    /// </summary>
    public Func<CancellationToken, Task>? ValidateMissionExecution { get; init; }

    [JsonIgnore]
    public Func<string, CancellationToken, Task<string?>>? GetMissionWriteBaseAsync { get; init; }

    /// <summary>
    /// Required when the caller accepts an external mission context. Existing
    /// contexts and absent request work preserve the Agent's yield.
    /// </summary>
    [JsonIgnore]
    public Func<CancellationToken, Task<string?>>? GetMissionTurnYieldReasonAsync { get; init; }

    /// <summary>
    /// Single host admission decision for mission tool work. Required by a
    /// caller accepting external mission context and whenever generic delegation
    /// is present. Existing mission context without delegation retains its path.
    /// </summary>
    public Func<string, string, CancellationToken, Task<string?>>? ValidateMissionToolDispatchAsync
    { get; init; }

    /// <summary>
    /// True when this turn continues a canonical host-tool observation from a
    /// prior conversation turn. New-turn and steering prompts keep the normal
    /// current-view envelope so reply targets cannot advance with continuation.
    /// </summary>
    public bool IsContinuation { get; init; }

    /// <summary>
    /// Host-only suspended ordinary-tool identifiers that remain withheld for
    /// this request. Populated exclusively by the runtime resume path; absent
    /// means no related candidate was retained and repairs resolving only to
    /// that candidate stay routable.
    /// </summary>
    public IReadOnlyCollection<string>? ExcludedToolIds { get; init; }

    /// <summary>
    /// Set on the attempts a lane-orchestrating runner builds: the lane is already chosen, so the
    /// request goes straight to the inner runner. Kept out of JSON, so no client can set it.
    /// </summary>
    [JsonIgnore]
    public bool BypassLaneOrchestration { get; init; }

    /// <summary>
    /// Whether a lane that declines or only partly does the work may hand the turn to the next
    /// lane; null leaves it to the lane set's default.
    /// </summary>
    public bool? AllowLaneHandOff { get; init; }

    /// <summary>The ontology object this turn acts on; null when none.</summary>
    public SydeTor.Abstractions.Ontology.ObjectRef? ActiveObjectRef { get; init; }

    /// <summary>Turn-scoped view authority for <see cref="ActiveObjectRef"/>; null fails closed.</summary>
    [JsonIgnore]
    public SydeTor.Abstractions.Ontology.IObjectViewProvider? ObjectViewProvider { get; init; }

    /// <summary>Turn-scoped rule authority for <see cref="ActiveObjectRef"/>; null fails closed.</summary>
    [JsonIgnore]
    public SydeTor.Abstractions.Ontology.IObjectRuleEvaluator? ObjectRuleEvaluator { get; init; }
}
