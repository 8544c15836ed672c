/*
 * Stores one tool call as an immutable record. The constructor supplies its identity, input and
 * outcome, and optional dispatch, evidence and compaction details are init-only properties set
 * with object initializers or `with` expressions. Its System.Text.Json attributes leave some
 * properties out of the JSON when they are null.
 */
using System.Text.Json.Serialization;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Represents one durable tool execution record.
/// </summary>
public sealed record ContinualToolReceipt(
    Guid ObjectiveId,
    int Attempt,
    long Sequence,
    string ToolCallId,
    string ToolName,
    ContinualToolReceiptState State,
    ContinualSideEffectClass SideEffect,
    string InputJson,
    string Result,
    bool IsError,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc = null,
    long? ElapsedMs = null,
    string? OperationKey = null,
    string? RecoveryJson = null)
{
    /// <summary>
    /// Defaults to true, so a receipt built without setting this property reads as dispatched
    /// unless false is given.
    /// </summary>
    public bool WasDispatched { get; init; } = true;

    /// <summary>
    /// Left out of the serialized JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ToolDispatchPlan? DispatchPlan { get; init; }

    public int? MissionAuthorityRevision { get; init; }

    public bool LocalProcessCompleted { get; init; }

    public ContinualReceiptResolution? HostResolution { get; init; }

    public bool SupportsIdempotentMissionReplay { get; init; }

    public IReadOnlyDictionary<string, string>? ArtifactHashes { get; init; }

    public string? ArtifactEvidenceError { get; init; }

    public string? CodingTreeDigest { get; init; }

    public MissionReceiptEvidence? Evidence { get; init; }

    /// <summary>
    /// Starts as an empty array, so readers can enumerate it without a null check when it is never
    /// set.
    /// </summary>
    public IReadOnlyList<MissionObservedState> ObservedStates { get; init; } = Array.Empty<MissionObservedState>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ContinualReceiptTextDigest? CompactedResult { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ContinualReceiptTextDigest? CompactedInput { get; init; }
}
