/*
 * The provider-neutral chat transcript: a message is a role plus ordered content parts. Text,
 * reasoning, images, tool calls and tool results are the portable parts; the Responses parts keep
 * provider-native items together with the binding that says which provider context may replay
 * them. Also the tool-use request and response a tool-use provider exchanges, the stream events it
 * yields, and the text and embedding responses of a plain provider.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Abstractions.LlmRouting;

public enum ChatRole
{
    User,
    Assistant,
    Tool,
    System
}

/// <summary>One transcript message.</summary>
public sealed record ChatMessage(ChatRole Role, IReadOnlyList<ChatContentPart> Parts)
{
    /// <summary>A message holding a single text part.</summary>
    public static ChatMessage Text(ChatRole role, string text) => new(role, [new TextPart(text)]);
}

/// <summary>Base of every content part.</summary>
public abstract record ChatContentPart;

public sealed record TextPart(string Text) : ChatContentPart;

public sealed record ReasoningPart(string Text) : ChatContentPart;

public sealed record ImagePart(string Base64Data, string MediaType) : ChatContentPart;

/// <summary>A tool call proposed by the model.</summary>
public sealed record ToolUsePart(string Id, string Name, JsonObject Input) : ChatContentPart
{
    /// <summary>True when the provider runs the call asynchronously on its side.</summary>
    public bool IsNativeAsync { get; init; }

    /// <summary>The provider-native computer call this part mirrors, if any.</summary>
    public JsonObject? NativeComputerCall { get; init; }
}

/// <summary>The result of a tool call, keyed by the call id.</summary>
public sealed record ToolResultPart(string ToolUseId, string Content, bool IsError = false) : ChatContentPart
{
    /// <summary>Screenshot returned to a native computer call, if any.</summary>
    public ImagePart? NativeComputerScreenshot { get; init; }
}

/// <summary>Which provider context produced native items, and the authority they were produced under.</summary>
public sealed record ProviderContextBinding
{
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string AuthorityDigest { get; init; } = "";
    public string? ResponseId { get; init; }
    public string? Endpoint { get; init; }

    /// <summary>Names the credential the context was produced with; never the secret itself.</summary>
    public string? CredentialReference { get; init; }

    /// <summary>When the provider stops honouring the stored context, if it says.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
}

/// <summary>A provider-native reasoning item.</summary>
public sealed record ResponsesReasoningPart(JsonObject Item) : ChatContentPart
{
    public ProviderContextBinding? Binding { get; init; }
}

/// <summary>Provider-native compaction items that replace earlier context.</summary>
public sealed record ResponsesCompactionPart(JsonArray Items, ProviderContextBinding Binding) : ChatContentPart;

/// <summary>A provider-native change of reasoning effort inside one context.</summary>
public sealed record ResponsesConfigurationUpdatePart(string Effort, ProviderContextBinding Binding) : ChatContentPart;

/// <summary>Provider-native output items of one response.</summary>
public sealed record ResponsesOutputPart(JsonArray Items, ProviderContextBinding Binding) : ChatContentPart;

/// <summary>A tool offered to the model.</summary>
public sealed record ChatToolDefinition(string Name, string Description, JsonObject InputSchema);

/// <summary>Token usage of one model call.</summary>
public sealed record ChatUsage(int InputTokens, int OutputTokens)
{
    public int CachedInputTokens { get; init; }

    /// <summary>True when the counts were estimated rather than reported by the provider.</summary>
    public bool Estimated { get; init; }
}

/// <summary>One tool-use round trip.</summary>
public sealed record ChatToolUseRequest
{
    public string Model { get; init; } = "";
    public string? SystemPrompt { get; init; }
    public IReadOnlyList<ChatMessage> Messages { get; init; } = [];
    public IReadOnlyList<ChatToolDefinition> Tools { get; init; } = [];
    public LlmRouterOptions? Options { get; init; }
    public bool DisableToolCalls { get; init; }
    public bool RequireToolCall { get; init; }
    public bool RequireInertTextTransport { get; init; }
    public bool IsContextCompaction { get; init; }
    public string? PreviousResponseId { get; init; }
    public ProviderContextBinding? ContextBinding { get; init; }
    public ComputerToolBinding? Computer { get; init; }
    public ChatSteeringSession? SteeringSession { get; init; }
    public ToolExecutionProtocol ToolExecutionProtocol { get; init; }
}

/// <summary>Why a model stopped producing output.</summary>
public enum ChatStopReason
{
    EndTurn,
    ToolUse,
    MaxTokens,
    Refusal,
    Error
}

/// <summary>What one tool-use round trip returned. Adapters report API errors here rather than throwing.</summary>
public sealed record ChatToolUseResponse
{
    public bool Success { get; init; } = true;
    public string? Error { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string? ReportedModel { get; init; }
    public string? Text { get; init; }
    public IReadOnlyList<ToolUsePart> ToolCalls { get; init; } = [];

    /// <summary>Every part in the order the model produced it.</summary>
    public IReadOnlyList<ChatContentPart> OrderedParts { get; init; } = [];
    public ChatStopReason StopReason { get; init; }
    public ChatUsage? Usage { get; init; }
    public string? ResponseId { get; init; }

    /// <summary>The reasoning effort the request that produced this response asked for.</summary>
    public string? RequestedReasoningEffort { get; init; }
}

/// <summary>Base of the events a streaming tool-use call yields.</summary>
public abstract record ToolUseStreamEvent;

/// <summary>Result of a plain text generation.</summary>
public sealed record LlmResponse
{
    public bool Success { get; init; } = true;

    /// <summary>The same flag as <see cref="Success"/>, under the name some providers set.</summary>
    public bool WasSuccessful { get => Success; init => Success = value; }
    public string Content { get; init; } = "";
    public string? ReasoningContent { get; init; }
    public bool HiddenReasoningSuppressionRequested { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string? ErrorMessage { get; init; }
    public bool IsTransient { get; init; }
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public int TotalTokens { get; init; }
    public bool UsageMeasurementComplete { get; init; }
    public int ResponseTimeMs { get; init; }
    public int? ModelLoadDurationMs { get; init; }
    public int? PrefillDurationMs { get; init; }
    public int? DecodeDurationMs { get; init; }
    public int DeclaredCachePrefixChars { get; init; }
    public decimal EstimatedCost { get; init; }
    public decimal? ActualCost { get; init; }
    public IReadOnlyList<string> Diagnostics { get; init; } = [];
}

/// <summary>Result of one embedding call: the vector, or the reason there is none.</summary>
public sealed record LlmEmbeddingResponse
{
    public bool Success { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public float[] Vector { get; init; } = [];
    public int TokenCount { get; init; }
    public decimal EstimatedCost { get; init; }
    public string? ErrorMessage { get; init; }
    public bool IsTransient { get; init; }
    public int ResponseTimeMs { get; init; }
}

/// <summary>Receipt of one physical model call, handed to a usage observer when it completes.</summary>
public sealed record LlmUsageCompletion
{
    /// <summary>Row id of the durable usage record; meaningful only when <see cref="WasDurablyRecorded"/>.</summary>
    public long UsageId { get; init; }
    public string? FunctionType { get; init; }
    public Guid? PhysicalCallId { get; init; }
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public decimal EstimatedCost { get; init; }
    public int ResponseTimeMs { get; init; }
    public bool WasSuccessful { get; init; }
    public bool MeasurementComplete { get; init; }
    public bool WasDurablyRecorded { get; init; }
}

/// <summary>Per-call routing options. Clone gives an independent copy a caller may change.</summary>
public sealed class LlmRouterOptions
{
    public string? SourceType { get; set; }
    public string? SourceId { get; set; }
    public string? StrategyId { get; set; }
    public string? UserId { get; set; }
    public string? SessionId { get; set; }
    public string? TurnId { get; set; }
    public CancellationToken RequestCancellationToken { get; set; }
    public string? OverrideProvider { get; set; }
    public string? OverrideModel { get; set; }
    public LlmOverrideProvenance OverrideProvenance { get; set; }
    public LlmOverrideProvenance? RouteProvenance { get; set; }
    public bool DisableFallback { get; set; }
    public int? MaxTokens { get; set; }
    public float? Temperature { get; set; }
    public bool SuppressOutputTokenLimit { get; set; }
    public LlmGenerationParameters? GenerationParameters { get; set; }
    public Dictionary<string, object?>? ExecutionSettings { get; set; }
    public LlmInteractivity Interactivity { get; set; }
    public LlmUrgency Urgency { get; set; }
    public LlmWorkloadKind Workload { get; set; }
    public LlmPrivacyClass PrivacyClass { get; set; }
    public LlmModelRequest? ModelRequest { get; set; }
    public LlmTaskDemand? TaskDemand { get; set; }
    public string? RoutingUserText { get; set; }
    public IReadOnlyList<string>? RoutingAvailableToolIds { get; set; }
    public IReadOnlyList<string>? RoutingCompletedToolIds { get; set; }
    public bool RequiresToolUse { get; set; }
    public bool RequiresVision { get; set; }
    public bool RequiresStructuredOutput { get; set; }
    public bool AllowTextJsonContractRepair { get; set; }
    public bool ForceJson { get; set; }
    public string? ExpectedFormat { get; set; }
    public bool SuppressStructuredOutputRetry { get; set; }
    public bool SuppressFallbackOnResponseContentValidationFailure { get; set; }
    public string? ProviderExecutionCapacityScope { get; set; }
    public int? MinimumContextTokens { get; set; }
    public decimal? MinimumCapabilityScore { get; set; }
    public ModelScoutTier? RequiredTier { get; set; }

    /// <summary>The same setting as <see cref="RequiredTier"/>, under the name some callers use.</summary>
    public ModelScoutTier? RequiredModelTier { get => RequiredTier; set => RequiredTier = value; }
    public bool RequireMeasuredCapabilityScore { get; set; }
    public bool? RequireCurrentFunctionEvidence { get; set; }
    public bool BlockWeakerPolicyFallback { get; set; }
    public bool RequireCurrentWorkloadSizing { get; set; }
    public bool InteractiveSenseRetry { get; set; }

    /// <summary>How strictly the call's result is checked; null takes the function type's profile.</summary>
    public LlmAssuranceProfile? Assurance { get; set; }
    public string? PromptCacheKey { get; set; }
    public DateTimeOffset? ExternalWorkDeadline { get; set; }
    public LocalInferenceRoute? LocalInferenceRoute { get; set; }
    public SydeTor.Abstractions.Budgets.MissionBudgetExecutionContext? MissionBudget { get; set; }
    public string? BudgetMissionId { get; set; }
    public string? PrepaidMissionBudgetReservationOperationId { get; set; }
    public LlmRequestControl? RequestControl { get; set; }
    public LlmProviderExecutionStartCallback? ProviderExecutionStartCallback { get; set; }
    public Func<LlmUsageCompletion, Task>? UsageCompletionObserver { get; set; }

    /// <summary>A shallow copy; the settings dictionary is copied so the clone may change it alone.</summary>
    public LlmRouterOptions Clone()
    {
        var clone = (LlmRouterOptions)MemberwiseClone();
        clone.ExecutionSettings = ExecutionSettings is null ? null : new Dictionary<string, object?>(ExecutionSettings);
        return clone;
    }
}
