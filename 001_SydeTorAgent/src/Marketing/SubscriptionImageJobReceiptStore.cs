/*
 * Records the authority and progress of one durable subscription image job. The policy bounds a
 * run by scope, run, provider, model, account hash, job count, deadline and original byte size,
 * which defaults to 12,582,912 (12 × 1024 × 1024). The receipt keeps the same identity fields plus
 * init-only progress fields. The artifact pairs a receipt with its image, which JSON serialization
 * skips.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Marketing;

/// <summary>Verified authority for one durable subscription image operation.</summary>
public sealed record SubscriptionImageJobPolicy(
    Guid ScopeId,
    Guid RunId,
    string Provider,
    string Model,
    string AccountScopeHash,
    int MaximumJobs,
    DateTimeOffset DeadlineUtc,
    int MaximumOriginalBytes = 12_582_912);

/// <summary>Immutable linear receipt; credentials and raw request input are not stored.</summary>
public sealed record SubscriptionImageJobRecord(
    Guid ScopeId,
    Guid RunId,
    Guid OperationId,
    string KeyHash,
    string Fingerprint,
    string Provider,
    string Model,
    string AccountScopeHash,
    DateTimeOffset DeadlineUtc,
    DateTimeOffset CreatedUtc)
{
    /// <summary>
    /// A new receipt starts at revision 1; the init-only setters mean later revisions are built as
    /// modified copies.
    /// </summary>
    public long Revision { get; init; } = 1;
    public string State { get; init; } = "Intent";
    /// <summary>
    /// These identifiers stay null until a later copy sets them.
    /// </summary>
    public string? ThreadId { get; init; }
    public string? ClientInputId { get; init; }
    public string? TurnId { get; init; }
    public string? ItemId { get; init; }
    /// <summary>
    /// The hash, size fields and completion time stay null or zero until the image is recorded.
    /// </summary>
    public string? ImageSha256 { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Bytes { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
    /// <summary>
    /// These stay null until a copy sets them.
    /// </summary>
    public string? ObservedBackend { get; init; }
    public string? ProviderProofId { get; init; }
    public string? ProviderProofSha256 { get; init; }
}

/// <summary>Verified completion; image metadata alone is never a recovery key.</summary>
public sealed record SubscriptionImageJobArtifact(
    SubscriptionImageJobRecord Receipt,
    [property: System.Text.Json.Serialization.JsonIgnore] LlmGeneratedImage Image,
    bool Reused);
