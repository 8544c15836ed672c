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

public sealed record SteeringDeliveryChangedEvent(
    ChatSteeringDeliveryEvent Receipt)
    : AgentChatEvent;

public sealed record AgentProfileSnapshot
{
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

    public int MaxIterations { get; init; }
    public TimeSpan HardTimeout { get; init; } = Timeout.InfiniteTimeSpan;
    public int MaxTranscriptMessages { get; init; }
    public int MaxToolResultBytes { get; init; } = 1 * 1024 * 1024;
    public int MaxRequestBytes { get; init; } = 8 * 1024 * 1024;
    public int MaxCumulativeTokens { get; init; }
}

public sealed class AgentSession
{
    public bool AllowToolResultFinalAnswer { get; init; } = true;

    public IReadOnlyList<ToolDescriptor> DiscoverableTools { get; init; } =
        Array.Empty<ToolDescriptor>();

    /// <summary>
    /// Delegates, lease tokens and the mailbox are not serialized. A deserialized session has them
    /// null.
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

    [System.Text.Json.Serialization.JsonIgnore]
    internal Action<ModelScoutProgress, int?>? ModelScoutProgress { get; init; }

    public bool UserRequestAuthorized { get; init; }

    public AgentRepairAuthority? RepairAuthority { get; init; }
    public required AgentProfileSnapshot Profile { get; init; }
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
    public LlmInteractivity Interactivity { get; init; }
        = LlmInteractivity.Interactive;
    public LlmTaskDemand RoutingDemand { get; init; }
}

/// <summary>
/// Request sizes are estimated at 3 characters per token. The trigger starts compaction early, and
/// the hard limit marks a request too large to send as estimated.
/// </summary>
internal readonly record struct ContextWindowBudget(
    int WindowTokens,
    double TriggerTokens,
    int HardLimitTokens)
{
    private const double EstimateHeadroomFraction = 0.05;

    /// <summary>
    /// Worked example: a 100000-token window, reserve cap 0.3, output 8000, reasoning 4000, tool
    /// results 6000 and trigger 0.8 gives fractionCap 30000, trigger 80000 - 18000 = 62000 and hard
    /// limit 100000 - 12000 - 5000 = 83000.
    /// </summary>
    public static ContextWindowBudget For(
        int windowTokens,
        WorkingContextCompactionOptions options)
    {
        // Reserves never take more than 90% of the window, whatever the options say. Negative
        // reserve options count as zero.
        int fractionCap = (int)Math.Floor(windowTokens *
            Math.Clamp(options.MaximumReserveFraction, 0, 0.9));
        int hardReserve = Math.Max(0, options.OutputReserveTokens) +
            Math.Max(0, options.ReasoningReserveTokens);
        int triggerReserve = hardReserve +
            Math.Max(0, options.ToolResultReserveTokens);
        double trigger = windowTokens *
            Math.Clamp(options.TriggerFraction, .1, .99) -
            Math.Min(triggerReserve, fractionCap);
        // A further 5% is held back, rounded up, because the character-based estimate is only
        // approximate.
        int hardLimit = windowTokens - Math.Min(hardReserve, fractionCap) -
            (int)Math.Ceiling(windowTokens * EstimateHeadroomFraction);
        return new(windowTokens, trigger, hardLimit);
    }

    /// <summary>
    /// Rounds up, so 10 characters estimate as 4 tokens and any non-empty text costs at least one.
    /// </summary>
    public static int EstimateTokens(int characters) =>
        (int)Math.Ceiling(characters / 3d);
    /// <summary>
    /// The hard-limit check is also needed here. With high trigger fractions and small reserves the
    /// trigger can exceed the hard limit, for example 0.99w against 0.95w.
    /// </summary>
    public bool UnderPressure(int requestCharacters) =>
        EstimateTokens(requestCharacters) > TriggerTokens ||
        ExceedsHardLimit(requestCharacters);
    public bool ExceedsHardLimit(int requestCharacters) =>
        EstimateTokens(requestCharacters) > HardLimitTokens;
    /// <summary>
    /// Converts the limit back to characters with the same 3-per-token ratio, so 83000 tokens
    /// allows 249000 characters. Returns zero when the request is within the limit.
    /// </summary>
    public int CharactersOverHardLimit(int requestCharacters) =>
        Math.Max(0, requestCharacters - HardLimitTokens * 3);
}

// Collapses HOST-SYNTHESISED continuation turns: every continuation except
// the latest is replaced by one short marker, and a run of adjacent earlier
// continuations yields at most one marker. The predicate is an EXACT, ordinal
// text match on single-text user messages; texts that also occur among the
// authentic user texts are never treated as continuations, so authentic user
// content is never erased.
public static class ContinuationPromptCompactor
{
    public const string HistoricalContinuationText =
        "[Earlier host continuation omitted; the latest continuation contains current objective context.]";

    public static List<ChatMessage> Compact(
        IReadOnlyList<ChatMessage> messages,
        IEnumerable<string> hostContinuationTexts,
        IEnumerable<string> authenticUserTexts)
    {
        var hostContinuations = new HashSet<string>(
            hostContinuationTexts, StringComparer.Ordinal);
        // Authentic user texts are removed from the set, so they are never treated as
        // continuations.
        hostContinuations.ExceptWith(authenticUserTexts);
        hostContinuations.Remove(string.Empty);
        // Still returns a new list, so the result never aliases the input.
        if (hostContinuations.Count == 0)
            return messages.ToList();
        static bool SingleTextMatch(
            ChatMessage message, HashSet<string> set)
        {
            // Only user messages with exactly one text part can match. A continuation sent with
            // extra parts is kept as it is.
            if (message.Role != ChatRole.User ||
                message.Parts.Count != 1 ||
                message.Parts[0] is not TextPart text)
                return false;
            return set.Contains(text.Text);
        }
        var continuationMatch = new bool[messages.Count];
        var latestContinuation = -1;
        for (var index = 0; index < messages.Count; index++)
        {
            if (SingleTextMatch(messages[index], hostContinuations))
            {
                continuationMatch[index] = true;
                latestContinuation = index;
            }
        }
        var compacted = new List<ChatMessage>(messages.Count);
        for (var index = 0; index < messages.Count; index++)
        {
            // The latest continuation is always kept in full.
            if (!continuationMatch[index] || index == latestContinuation)
            {
                compacted.Add(messages[index]);
                continue;
            }
            // In a run of adjacent earlier continuations, only the last one becomes a marker. A
            // run directly followed by the latest continuation becomes no marker at all.
            var followsBlockMatch = index + 1 < messages.Count &&
                continuationMatch[index + 1];
            if (!followsBlockMatch)
                compacted.Add(ChatMessage.Text(
                    ChatRole.User, HistoricalContinuationText));
        }
        return compacted;
    }
}
