/*
 * Holds the enums shared by the routing contracts; the using serves the three ModelScout prior
 * enums, which carry JsonStringEnumConverter and so serialize by member name, while the rest have
 * no attribute and, under default serializer options, serialize as numbers, so their member order
 * matters. An extension tells which override provenances force a provider.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// None, at 0, is the default, so an unset field reads as no failure.
/// </summary>
public enum LaneRouteFailureKind
{
    None,
    Transient,
    ProviderDisabled,
    AuthRequired,
    Incompatible,
    FrontierGateBlocked,
    NoReachableRoute,
    Auth = AuthRequired,
    NotAuthenticated = AuthRequired,
    FrontierRequired = FrontierGateBlocked,
    QuotaPolicy = NoReachableRoute + 1,
    ModelNotFound,
    ProviderMissing,
    NotRouted,
    AccountabilityRefused,
    NoAvailableCandidate,
    NoEligibleModels,
    PolicyBlocked
}

/// <summary>
/// Route is the default scope in ILlmRouteCooldownTracker.MarkRouteExhaustedAsync, while None, at
/// 0, is the value of an unset field.
/// </summary>
public enum LlmCooldownScope
{
    None,
    Route,
    Provider
}

public enum LlmDemandClass
{
    Bulk,
    InteractiveRoutine,
    InteractiveComplex,
    InteractiveHighStakes
}

public enum LlmExecutionParameterDisposition
{
    Applied,
    Omitted,
    Rejected
}

/// <summary>
/// ILlmRouteLoadTracker.Begin takes this value, and UserWaiting is the class whose work its
/// WaitForUserWaitingQuietAsync waits on to clear.
/// </summary>
public enum LlmInteractivity
{
    Unspecified,
    Background,
    UserWaiting,
    Interactive = UserWaiting,
    InteractiveUser = UserWaiting,
    UserVisible = UserWaiting,
    BlockingUser = UserWaiting,
    Blocking = UserWaiting,
    Conversation = UserWaiting,
    BackgroundInherited = Background,
    ProtectedSeamless = UserWaiting + 1,
    FirstTokenSensitive = UserWaiting,

    /// <summary>Work no one is watching, such as an unattended agent turn.</summary>
    Unattended = Background
}

/// <summary>
/// Same members in the same order as ModelScoutTier, so a numeric cast maps one onto the other only
/// while both orders stay matched.
/// </summary>
public enum LlmModelTier
{
    Economy,
    Balanced,
    Frontier,
    Local
}

public enum LlmModelValidationStatus
{
    Valid,
    Invalid,
    Unavailable,
    Deferred
}

public enum LlmOperationalAlertSeverity
{
    Warning,
    Error,
    Urgent,
    Critical = Urgent
}

/// <summary>
/// Unspecified is 0, so a record that never sets provenance reads as Unspecified rather than as
/// User.
/// </summary>
public enum LlmOverrideProvenance
{
    Unspecified,
    User,
    Profile,
    Policy,
    Calibration,
    Benchmark,
    Fallback,
    SelfHeal,
    ValidatedAdmission,
    EmbeddingRebuild,
    None = Unspecified,
    Unknown = Unspecified,
    RuntimeDefaults = Unspecified,
    UserSupplied = User,
    UserConfirmedInference = User,
    UserExplicit = User,
    ExplicitUser = User,
    Explicit = User,
    ExactUserChoice = User,
    UserChatPick = User,
    ComposerMessagePin = User,
    SessionImportRestore = User,
    UserRequestBoth = User,
    UserRequestPartial = User,
    Config = Profile,
    ProviderFallback = Fallback,
    RouteAndModelOverride = EmbeddingRebuild + 1,
    AutomatedLearningResearch,
    VerificationModel,
    DeveloperDefaultGoverned,
    DeveloperDefaultResearch,
    Adaptive,
    Agent,
    AdminContract
}

public enum LlmPrivacyClass
{
    Unspecified,
    CloudOk,
    LocalOnly,
    Standard = CloudOk,
    Internal = CloudOk,
    Local = LocalOnly,
    ExternalAllowed = CloudOk,
    NoTrainingNoRetention = LocalOnly + 1,
    TaskRestricted
}

public enum LlmProviderCooldownChangeKind
{
    Recorded,
    Extended,
    Cleared,
    Expired
}

/// <summary>
/// ProviderDefault is 0, so an unset value is ProviderDefault, not Disabled.
/// </summary>
public enum LlmReasoningMode
{
    ProviderDefault,
    Disabled,
    Low,
    Medium,
    High,
    XHigh,
    Max,
    Default = ProviderDefault
}

public enum LlmRequiredCapability
{
    ToolCalling,
    Vision,
    StructuredOutput,
    ReasoningEffort,
    NativeAsyncTools,
    NativeSteering,
    NativeCompaction,
    NativeComputerUse
}

public enum LlmRouteAdmissionMode
{
    ExactRoute,
    PolicySelectedRoute
}

public enum LlmRouteAdmissionPolicyLane
{
    Routine,
    Priority
}

/// <summary>
/// Explicit values spaced by ten leave room to insert kinds without renumbering existing ones; they
/// are not the LlmRoutePolicyPriorities ranks: Urgency is 50 here but 150 there.
/// </summary>
public enum LlmRoutePolicyKind
{
    General = 0,
    FunctionQuality = 10,
    Budget = 20,
    RuntimeHealth = 30,
    Fallback = 40,
    Urgency = 50,
    TimeOfDay = 60,
    SubscriptionQuota = 70
}

public enum LlmRouteSurvivalSetWriteStatus
{
    Applied,
    Conflict,
    StorageFailure,
    Rejected,
    Unsupported
}

public enum LlmStructuredOutputMode
{
    None,
    JsonObject,
    JsonSchema,
    RequiredJsonObject = JsonObject
}

public enum LlmTaskComplexity
{
    Unspecified,
    Routine,
    Complex,
    HighStakes,
    Low = Routine,
    High = Complex,
    Heavy = Complex
}

public enum LlmTaskPurpose
{
    Unspecified,
    Summarization,
    Assembly,
    Reasoning,
    Generation = Unspecified,
    FastText = Summarization,
    Structured = Assembly,
    HardReasoning = Reasoning
}

public enum LlmUrgency
{
    Unspecified,
    Batch,
    Normal,
    Urgent
}

/// <summary>
/// Background, not a none value, is 0 and therefore the default, so an unset lane reads as
/// Background.
/// </summary>
public enum LlmWorkLane
{
    Background,
    Chat,
    Deep,
    Embedding,
    DeepWork = Deep,
    FrontDoor = Chat,

    /// <summary>The reserve for deep work that only frontier models may take.</summary>
    DeepReserve = Embedding + 1
}

public enum LlmWorkSurface
{
    Unspecified,
    General,
    EvidenceWorkspace,

    /// <summary>A chain of tool calls the model drives itself.</summary>
    ToolChain
}

public enum LlmWorkloadKind
{
    Unspecified,
    InteractiveResponse,
    FirstValueBootstrap,
    FreshnessCritical,
    DeferredEnrichment,
    Maintenance,
    Unknown = Unspecified
}

public enum LocalLlmRuntimeActivityKind
{
    ModelInstall,
    ModelRepair,
    Calibration,
    ModelPull = ModelInstall
}

public enum LocalLlmRuntimeQueuePhase
{
    WaitingInApp,
    WaitingForDevice,
    UsingModel,
    Queued = WaitingInApp,
    Waiting = WaitingInApp,
    Running = UsingModel
}

public enum LocalLlmSchedulingClass
{
    Standard,
    RoutingDecision,
    Foreground = Standard,
    Background = RoutingDecision
}

public enum LocalLlmWorkloadKind
{
    Text,
    Embedding,
    Vision
}

public enum ModelScoutCapabilityEvidenceKind
{
    Unknown,
    StaticHeuristic,
    CatalogPrior,
    MeasuredGeneralBenchmark,
    MeasuredFunctionBenchmark,
    OperatorClearance,
    CatalogEstimate = CatalogPrior
}

public enum ModelScoutConnectionPreference
{
    SubscriptionFirst,
    ApiFirst,
    Balanced,
    Automatic = Balanced,
    Unspecified = Balanced
}

public enum ModelScoutHostControlOutcome
{
    NotApplied,
    Completed,
    Accepted,
    Queued,
    Unavailable
}

public enum ModelScoutProgress
{
    CheckingModelAvailability,
    ReadingModelEvidence,
    CheckingModelQualifications,
    RankingModels,
    RetryingModelCheck,
    Finished
}

public enum ModelScoutRecommendationFailure
{
    None,
    CandidateEvidenceStalled,
    CandidateEvidenceStalledCanRetry,
    Stalled = CandidateEvidenceStalled,
    Timeout = CandidateEvidenceStalledCanRetry + 1
}

/// <summary>
/// This and the next two prior enums serialize by name through the generic converter, so renaming a
/// member changes the JSON text, and the old text no longer parses.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ModelScoutRelativeCapacityEfficiencyPrior>))]
public enum ModelScoutRelativeCapacityEfficiencyPrior
{
    Unknown,
    Low,
    Standard,
    High
}

[JsonConverter(typeof(JsonStringEnumConverter<ModelScoutRelativeQualityPrior>))]
public enum ModelScoutRelativeQualityPrior
{
    Unknown,
    Economy,
    Standard,
    High,
    VeryHigh
}

[JsonConverter(typeof(JsonStringEnumConverter<ModelScoutRelativeSpeedPrior>))]
public enum ModelScoutRelativeSpeedPrior
{
    Unknown,
    Deliberate,
    Standard,
    Fast
}

public enum ModelScoutTier
{
    Economy,
    Balanced,
    Frontier,
    Unassessed = -1,
    SmallEdge = -2,
    Cheapest = Economy,
    Interactive = Balanced,
    Background = Economy
}

public enum OllamaMissingModelAction
{
    PullRequestedModel,
    SkipAutoPullAndDeferToRouter
}

public enum PowerSource
{
    Unknown,
    Battery,
    Plugged,
    External = Plugged
}

public enum ProviderDefaultConditionalWriteStatus
{
    Applied,
    Conflict,
    Rejected,
    Unsupported
}

/// <summary>
/// Adds NoChange, Rejected and Unsupported beyond the Applied and Conflict of
/// RoutingPolicyConditionalWriteStatus.
/// </summary>
public enum ProviderReadinessConditionalWriteStatus
{
    Applied,
    NoChange,
    Conflict,
    Rejected,
    Unsupported
}

public enum ProviderReadinessIntent
{
    LocalRuntime,
    SubscriptionCli,
    CredentialedApi
}

/// <summary>
/// Unknown is 0, so a record with no observation reads as Unknown rather than Ready.
/// </summary>
public enum ProviderReadinessState
{
    Unknown,
    Ready,
    NotInstalled,
    NotAuthenticated,
    Unavailable,
    TemporarilyBlocked,
    Healthy = Ready,
    UserCancelled = TemporarilyBlocked + 1
}

public enum ProviderSaveSource
{
    UserEdit,
    Autonomous,
    AutonomousProviderOnly,
    User = UserEdit,
    SettingsForm = UserEdit
}

public enum RoutingPolicyConditionalWriteStatus
{
    Applied,
    Conflict
}

public enum ToolExecutionProtocol
{
    Conventional,
    ResponsesNativeAsyncSingleAgent,
    Off = Conventional,
    OmitFromContext = Conventional
}

public static class LlmOverrideProvenanceExtensions
{
    extension(LlmOverrideProvenance provenance)
    {
        /// <summary>True when the override came from someone entitled to pin the provider: the user, a profile, a policy or an admin contract.</summary>
        public bool ForcesProvider => provenance is LlmOverrideProvenance.User or LlmOverrideProvenance.Profile
            or LlmOverrideProvenance.Policy or LlmOverrideProvenance.AdminContract or LlmOverrideProvenance.RouteAndModelOverride;
    }
}
