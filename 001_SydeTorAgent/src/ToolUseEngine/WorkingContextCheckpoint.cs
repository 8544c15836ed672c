using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// A durable, source-bound projection of one mission-local working conversation.
/// This version persists one provider-neutral projection envelope per request,
/// never provider payloads or wire-encoded bytes.
/// </summary>
public sealed record WorkingContextCheckpoint
{
    /// <summary>
    /// SchemaVersion defaults to this value, so a checkpoint built in code is stamped with the
    /// current version unless its initializer sets another.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required WorkingContextIdentity Identity { get; init; }

    /// <summary>Monotonic facade-managed mutation generation within this lane.</summary>
    public long Generation { get; init; }

    public required WorkingContextAuthority Authority { get; init; }

    public required WorkingContextSnapshot Snapshot { get; init; }

    public required string ProjectionJson { get; init; }

    /// <summary>
    /// Versioned provider-neutral semantic request envelope. It carries the roles, content and descriptor
    /// metadata required to resume sanitisation on a different compatibility class without retaining
    /// provider-serialised payloads. Empty means neutral resume is unsupported for this checkpoint.
    /// </summary>
    public string NeutralProjectionJson { get; init; } = string.Empty;

    public int DurableMessageCount { get; init; }

    public required string DurablePrefixDigest { get; init; }

    /// <summary>
    /// Durable for the schema v1 persisted working snapshot: the count equals
    /// <see cref="DurableMessageCount"/> and the digest commits to those same durable messages.
    /// </summary>
    public int CoveredMessageCount { get; init; }

    public string CoveredMessagesDigest { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the shared Empty state rather than null.
    /// </summary>
    public WorkingContextProviderState ProviderState { get; init; } = WorkingContextProviderState.Empty;

    /// <summary>
    /// Complete optional ContextPack introductions available to the turn that produced this checkpoint.
    /// Restored context accepts one observed prefix at a time at the same schema/position, while live
    /// context still requires the whole incremental sequence. Providers may encode only a visible prefix.
    /// </summary>
    public IReadOnlyList<ContextPack> SourcePacks { get; init; } = Array.Empty<ContextPack>();

    /// <summary>
    /// Defaults to an empty array rather than null when the initializer omits it.
    /// </summary>
    public IReadOnlyList<MissionObservedState> ObservedStates { get; init; } = Array.Empty<MissionObservedState>();

    /// <summary>True only when the producer proved it knew the complete set of model-visible optional ContextPacks.</summary>
    public bool SourceProofComplete { get; init; }

    public required string RetentionPolicyVersion { get; init; }

    /// <summary>
    /// Both timestamps are DateTimeOffset.MinValue when not initialised, and nothing here requires
    /// ExpiresAtUtc to be later than CreatedAtUtc.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }
}

public enum WorkingContextLoadStatus { Accepted, Missing, Stale, Corrupt, PolicyRejected }

/// <summary>
/// Checkpoint, Reason and InvalidatedSources default to null and Generation to 0, so a result can
/// be built from a status alone.
/// </summary>
public sealed record WorkingContextLoadResult(
    WorkingContextLoadStatus Status,
    WorkingContextCheckpoint? Checkpoint = null,
    string? Reason = null,
    long Generation = 0,
    IReadOnlyList<string>? InvalidatedSources = null);

/// <summary>
/// AllowTurnOnlyCompaction stays false unless the validator sets it explicitly.
/// </summary>
public sealed record WorkingContextValidationResult(
    bool Valid,
    string? Reason = null,
    bool AllowTurnOnlyCompaction = false,
    IReadOnlyList<string>? InvalidatedSources = null);

/// <summary>
/// Every field but Reason is required, so each legacy conversion must state whether its source set
/// is known to be complete.
/// </summary>
public sealed record WorkingContextLegacyResult(
    IReadOnlyList<ChatMessage> Messages,
    IReadOnlyList<ContextPack> SourcePacks,
    bool SourceProofComplete,
    string? Reason = null);
