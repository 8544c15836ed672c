/*
 * Declares the contract for checking a saved working-context checkpoint against the current
 * authority, along with records for retention limits, compaction budgets, a compaction request and
 * a replay prefix. Implementers must supply checkpoint validation. Legacy transcript revalidation
 * has a default body that returns no messages, no context packs, a false flag and a reason string.
 * So callers get that failure-shaped result unless an implementation overrides it. The records use
 * init-only defaults, so callers change a limit through an object initializer or a
 * with-expression.
 */
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Validates source fingerprints and error retryability against the current runtime.</summary>
public interface IWorkingContextSourceValidator
{
    /// <summary>
    /// Judges the checkpoint against the authority passed in; the cancellation token has a default,
    /// so callers may omit it.
    /// </summary>
    Task<WorkingContextValidationResult> ValidateAsync(
        WorkingContextCheckpoint checkpoint,
        WorkingContextAuthority currentAuthority,
        CancellationToken ct = default);

    /// <summary>Reconstructs the latest legacy transcript without replaying external side effects.</summary>
    Task<WorkingContextLegacyResult> RevalidateLegacyAsync(
        WorkingContextIdentity identity,
        WorkingContextAuthority authority,
        IReadOnlyList<ChatMessage> transcript,
        CancellationToken ct = default)
        => Task.FromResult(new WorkingContextLegacyResult(
            Array.Empty<ChatMessage>(),
            Array.Empty<ContextPack>(),
            false,
            "Legacy provenance validator is unavailable."));
}

/// <summary>Runtime retention and fidelity limits for multi-day working contexts.</summary>
public sealed record WorkingContextRetentionPolicy
{
    public string Version { get; init; } = "working-context-v1";

    public TimeSpan Lifetime { get; init; } = TimeSpan.FromDays(7);

    public int MaximumPayloadCharacters { get; init; } = 4_000_000;

    public bool PersistProviderState { get; init; } = true;
}

/// <summary>Budget policy for context overflow and turn-cost reduction.</summary>
public sealed record WorkingContextCompactionOptions
{
    /// <summary>
    /// The three reserves below each default to 8,192 tokens, which is 24,576 tokens in total.
    /// </summary>
    public int OutputReserveTokens { get; init; } = 8_192;

    public int ReasoningReserveTokens { get; init; } = 8_192;

    public int ToolResultReserveTokens { get; init; } = 8_192;

    public double TriggerFraction { get; init; } = 0.85;

    public bool PreferNativeCompaction { get; init; } = true;

    public double MaximumReserveFraction { get; init; } = 0.25;
}

/// <summary>Structured compaction request emitted by the model loop.</summary>
public sealed record WorkingContextCompactionRequest(
    IReadOnlyList<ChatMessage> Transcript,
    WorkingContextCompactionReason Reason,
    int? PreserveFromIndex = null,
    int MaxSummaryCharacters = 6_000,
    int MaxRetainedUserCharacters = 16_000,
    ChatToolUseRequest? LastRequest = null,
    bool AllowModelSummary = true,
    string? ModelPhaseNote = null,
    IReadOnlyList<string>? ModelPinnedFacts = null);

/// <summary>
/// Pairs the last tool-use request with the list of messages that goes with it.
/// </summary>
public sealed record WorkingContextReplayPrefix(
    ChatToolUseRequest LastRequest,
    IReadOnlyList<ChatMessage> Messages);
