/*
 * Declares two immutable records of business reply evidence: a header for a locally held reply and
 * an observation of an independent reply, each with its origin, observation time and snapshot
 * hash.
 */
using System.Text.Json;
using SydeTor.Abstractions;
using SydeTor.Agent.BusinessDispatch;

namespace SydeTor.Agent.Business;

/// <summary>
/// All flags default to false and ExplicitNotNowUntilUtc to null, so callers set only the states
/// that apply.
/// </summary>
public sealed record BusinessLocalReplyHeader(
    string PartitionKey,
    string AccountId,
    string SourceMessageId,
    string SourceReference,
    string SenderMailbox,
    IReadOnlyList<string> RecipientMailboxes,
    IReadOnlyList<string> ThreadMessageIds,
    BusinessEvidenceOrigin Origin,
    DateTimeOffset ObservedAtUtc,
    string SnapshotSha256,
    string BodySha256,
    bool IsDeleted = false,
    bool IsDraft = false,
    bool IsSimulatedOutbound = false,
    bool IsAutomatic = false,
    bool VerifiedDeliveryStatusReport = false,
    bool Archived = false,
    DateTimeOffset? ExplicitNotNowUntilUtc = null)
{
    /// <summary>
    /// A null HistoricalSimulation is left out of serialized JSON rather than written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BusinessHistoricalSimulatedArtifactReference? HistoricalSimulation { get; init; }
}

/// <summary>
/// Archived and NotNowUntilUtc have no defaults here, so every observation must state them.
/// </summary>
public sealed record BusinessIndependentReplyObservation(
    string AccountId,
    string SourceMessageId,
    string SourceReference,
    string TargetMailbox,
    BusinessReplyIntent Intent,
    string Body,
    string SnapshotSha256,
    BusinessEvidenceOrigin Origin,
    bool Archived,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset? NotNowUntilUtc);
