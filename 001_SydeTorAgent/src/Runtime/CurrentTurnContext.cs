namespace SydeTor.Agent.Runtime;

/// <summary>
/// Context for a single agent turn.
/// Built from a chat request and injected into the tool dispatch pipeline.
/// </summary>
public sealed record CurrentTurnContext(
    /// <summary>Conversation/session container.</summary>
    string ConversationId,
    /// <summary>Unique turn ID for this specific request.</summary>
    Guid? TurnId,
    /// <summary>Agent profile ID (if bound to a profile).</summary>
    Guid? ProfileId,
    /// <summary>Explicit provider override from profile.</summary>
    string? Provider = null,
    /// <summary>Explicit model override from profile.</summary>
    string? Model = null,
    /// <summary>Source account IDs the agent is allowed to query.</summary>
    IReadOnlySet<Guid>? AllowedSourceAccountIds = null,
    /// <summary>Original user message for this turn (used for tool gating).</summary>
    string? UserMessage = null,
    /// <summary>Client-reported state for merged mutating-tool approval.</summary>
    CurrentTurnToolAccessState? ToolAccessState = null,
    /// <summary>Kind of bounded live-communication resource authorized for this turn.</summary>
    AgentCommunicationScopeKind CommunicationScopeKind = AgentCommunicationScopeKind.None,
    /// <summary>Explanation of the admission path that produced the communication scope.</summary>
    string CommunicationScopeAuthority = "legacy-unspecified",
    /// <summary>True when a live human turn introduced or confirmed the communication scope.</summary>
    bool CommunicationScopeUserInitiated = false,
    /// <summary>Authenticated application-defined actor identity, when paired with UnattendedAgentTurn.</summary>
    string? ActingAgentId = null,
    /// <summary>True for SDK-run actions that an application performs on an agent's behalf.</summary>
    bool UnattendedAgentTurn = false)
{
    /// <summary>Server-parsed flag that the user has explicitly withheld the agent's permission to act. <c>null</c> = unknown. Never client-trusted.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool? ToolsWithheldByUser { get; init; }

    /// <summary>Unescaped string value of the envelope's "original_user_message" (not empty-only), used by the gate's detection of the user's verbatim statement. Client wire-claims are never trusted.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? AuthenticatedOriginalUserMessage { get; init; }

    /// <summary>Host-provided grants needed to repair authorization without changing the model-visible tool interface. Client JSON is never trusted for this property.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public AgentRepairAuthority? RepairAuthority { get; init; }

    /// <summary>Narrow grant for official coding repairs stored outside the workspace. Client JSON is never trusted for this property.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public CodingRepairGrant? CodingRepairGrant { get; init; }

    /// <summary>Authenticated coding-goal message being serviced by this ingress attempt, when one exists. Client JSON is never trusted for this property.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid? GoalMessageGoalId { get; init; }

    /// <summary>Ownership lease for the initially claimed message.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? GoalMessageLeaseToken { get; init; }

    /// <summary>Host-owned device outcome verifier. Client JSON is never trusted to complete or bypass Host verification.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IHostToolCompletionBarrier? HostCompletionBarrier { get; init; }

    /// <summary>Host-created mission objective covering this Agent dispatch.</summary>
    public Guid? MissionObjectiveId { get; init; }

    /// <summary>
    /// Kept out of JSON in both directions, so a client turn payload cannot set this and serialized
    /// turn context never carries it; only code that builds the record can supply it, and being
    /// init-only it stays fixed for the turn. A `with` copy of the record shares the same instance
    /// rather than cloning it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SydeTor.Agent.Learning.AgentRoutineLearningContext? RoutineLearningContext { get; init; }

    /// <summary>
    /// Per-turn counterpart to RoutineLearningContext, excluded from JSON for the same reason. A
    /// context deserialized from the wire always has it null, so consumers must handle null rather
    /// than assume the host attached one. Like the other host-only members, it is lost on any JSON
    /// round trip and must be reattached by host code afterwards.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SydeTor.Agent.Learning.AgentRoutineLearningTurnScope? RoutineLearningTurnScope { get; init; }

    /// <summary>Host-owned execution attempt number for a continuing foreground mission.</summary>
    public int MissionAttempt { get; init; }

    /// <summary>Opaque host-owned token/cost budget reference; never sent to the model.</summary>
    public string? MissionBudgetReference { get; init; }

    /// <summary>Admitted non-secret resources for foreground or bounded background execution; never a spawn grant.</summary>
    public SydeTor.Agent.Continual.MissionAuthority? MissionResources { get; init; }

    /// <summary>True for one authorized background attempt; still not authority to create another worker.</summary>
    public bool MissionInvocationIsBounded { get; init; }

    /// <summary>Authenticated application owner for every unattended action; unrelated to low-level account API.</summary>
    public string? ApplicationId { get; init; }

    /// <summary>Durable actor identity for runtime grants, independent from mutable profile/configuration.</summary>
    public string? ApplicationAgentId { get; init; }
    /// <summary>Host-derived non-secret mission inputs. Never taken from client turn JSON or model output.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public MissionVerifiedInput? VerifiedMissionInput { get; init; }
    /// <summary>Host-owned durable event recorder. Only <c>true</c> submits a request to a user; policy denials are audited without any ask capability withheld from the model.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Func<string, bool, CancellationToken, Task>? RecordMissionPermissionAttempt { get; init; }
    /// <summary>Host-owned revalidation before approval and at each loop checkpoint; clients cannot supply a callback.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Func<CancellationToken, Task>? ValidateMissionExecution { get; init; }
    /// <summary>Host-owned optimistic undo base for a governed workspace mutation, captured immediately before approval. Never a client claim about files modified by an earlier turn.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Func<string, CancellationToken, Task<string>>? GetMissionWriteBaseAsync { get; init; }
    /// <summary>Host-owned inspection so modality code cannot infer Ready from its own omission.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Func<CancellationToken, Task<string>>? GetMissionTurnYieldReasonAsync { get; init; }
    /// <summary>Immutable model-facing tool subset for this invocation.</summary>
    public IReadOnlySet<string>? AdmittedToolIds { get; init; }
    /// <summary>Host-owned resolver for currently available non-native tools when the caller did not provide a precomputed snapshot.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Func<CancellationToken, Task<IReadOnlyList<Catalog.ToolDescriptor>>>? ResolveDiscoverableToolsAsync { get; init; }

    /// <summary>Absolute workspace used to resolve loaded skill scripts. Only SDK-host constructed contexts are authorized.</summary>
    public string? WorkspaceRoot { get; init; }
    /// <summary>Host-owned final denial for an admitted shell/browser/skill call.</summary>
    public Func<string, string, CancellationToken, Task<string>>? ValidateMissionToolDispatchAsync { get; init; }

    /// <summary>True if either authenticated unattended scope is present. Message text, workflow branding, and ordinary RLM role metadata never prove this.</summary>
    public bool IsUnattended => UnattendedAgentTurn || ActingAgentId is not null;
}
