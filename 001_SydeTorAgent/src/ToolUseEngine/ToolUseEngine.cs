using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Validates whether a restored checkpoint's persisted context sources still exist and match the current authority.
/// </summary>
public interface IWorkingContextSourceValidator
{
    /// <summary>
    /// Revalidates a restored checkpoint using durable context identifiers and current authority fingerprints.
    /// </summary>
    /// <param name="checkpoint">Restored checkpoint with persisted active context reachability and status-rich watch sources.</param>
    /// <param name="currentAuthority">Current non-authoritative versions used by this resume.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A validation result that is trusted only when <see cref="WorkingContextValidationResult.IsComplete"/> is true.</returns>
    Task<WorkingContextValidationResult> ValidateAsync(
        WorkingContextCheckpoint checkpoint,
        WorkingContextAuthority currentAuthority,
        CancellationToken ct = default);

    /// <summary>
    /// Marks context loaded from an unsigned legacy checkpoint as stale. Legacy map keys are diagnostic provenance only.
    /// </summary>
    public Task<WorkingContextLegacyResult> RevalidateLegacyAsync(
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

/// <summary>
/// Typed retention policy for the runtime-owned durable working context.
/// </summary>
public sealed record WorkingContextRetentionPolicy
{
    /// <summary>
    /// Gets the retention schema version. Updating this value invalidates stale context using the old policy.
    /// </summary>
    public string Version { get; init; } = "working-context-v1";

    /// <summary>
    /// Gets the maximum time an exact working context remains eligible for automatic reuse.
    /// </summary>
    public TimeSpan Lifetime { get; init; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Gets the maximum serialized checkpoint size accepted for durable storage.
    /// </summary>
    public int MaximumPayloadCharacters { get; init; } = 4_000_000;

    /// <summary>
    /// Gets whether provider continuation state may be persisted. It is recomputed on resume and never reused as authority across a process boundary.
    /// </summary>
    public bool PersistProviderState { get; init; } = true;
}

/// <summary>
/// Controls reserve-aware, semantic working-context compaction.
/// </summary>
public sealed record WorkingContextCompactionOptions
{
    /// <summary>
    /// Gets the minimum durable reserve for final assistant output.
    /// </summary>
    public int OutputReserveTokens { get; init; } = 8_192;

    /// <summary>
    /// Gets the minimum durable reserve for provider reasoning artifacts.
    /// </summary>
    public int ReasoningReserveTokens { get; init; } = 8_192;

    /// <summary>
    /// Gets the minimum durable reserve for already-committed tool results.
    /// </summary>
    public int ToolResultReserveTokens { get; init; } = 8_192;

    /// <summary>
    /// Gets the fraction of context-window capacity at which automatic compaction is eligible.
    /// </summary>
    public double TriggerFraction { get; init; } = 0.85d;

    /// <summary>
    /// Gets a value indicating whether provider compaction may replace a model-generated summary.
    /// </summary>
    public bool PreferNativeCompaction { get; init; } = true;

    /// <summary>
    /// Gets the maximum fraction of continuation capacity allocated to the structured summary after reserves.
    /// </summary>
    public double MaximumReserveFraction { get; init; } = 0.25d;
}

/// <summary>
/// Describes one transcript compaction request.
/// </summary>
/// <param name="Transcript">Canonical transcript to compact.</param>
/// <param name="Reason">Compaction trigger.</param>
/// <param name="PreserveFromIndex">First transcript index that must remain verbatim for exact continuation.</param>
/// <param name="MaxSummaryCharacters">Maximum deterministic summary size.</param>
/// <param name="MaxRetainedUserCharacters">Maximum user/tool evidence retained through truncation when no newer summary exists.</param>
/// <param name="LastRequest">Committed provider request shape used for exact replayable assistant/tool prefixes.</param>
/// <param name="AllowModelSummary">When true and a provider model is configured, a model summary is preferred.</param>
public sealed record WorkingContextCompactionRequest(
    IReadOnlyList<ChatMessage> Transcript,
    WorkingContextCompactionReason Reason,
    int? PreserveFromIndex = null,
    int MaxSummaryCharacters = 6_000,
    int MaxRetainedUserCharacters = 16_000,
    ChatToolUseRequest LastRequest = null,
    bool AllowModelSummary = true);

/// <summary>
/// Exact committed request shape plus terminal replay messages for native/manual compaction.
/// </summary>
/// <param name="LastRequest">Committed provider request containing the canonical system and tool declarations.</param>
/// <param name="Messages">Transcript messages selected for provider compaction/latest-goal replay.</param>
public sealed record WorkingContextReplayPrefix(
    ChatToolUseRequest LastRequest,
    IReadOnlyList<ChatMessage> Messages);
