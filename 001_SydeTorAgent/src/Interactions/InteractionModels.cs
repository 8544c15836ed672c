/*
 * Immutable records that carry the input for creating an interaction request and the outcome that
 * completes one; required members must be set in every initializer, and list and dictionary
 * members default to empty rather than null.
 */
using SydeTor.Abstractions;

namespace SydeTor.Agent.Interactions;

public sealed record InteractionRequestCreate
{
    public required string PartitionKey { get; init; }
    public required string CallerRequestId { get; init; }
    public required InteractionRequestKind Kind { get; init; }
    public required bool IsBlocking { get; init; }
    public required string Title { get; init; }
    public required string Prompt { get; init; }
    public string? ThreadId { get; init; }
    public Guid? TurnId { get; init; }
    public string? ObjectiveId { get; init; }
    public string? AgentId { get; init; }
    public required string OwnerKind { get; init; }
    public required string OwnerId { get; init; }
    public CapturedSteeringTarget? SteeringTarget { get; init; }
    /// <summary>
    /// Choices and FormFields start as empty lists, so a request with neither still yields
    /// collections that can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<InteractionChoice> Choices { get; init; } = [];
    public IReadOnlyList<InteractionFormField> FormFields { get; init; } = [];
    public DateTimeOffset? ExpiresUtc { get; init; }
}

public sealed record InteractionRequestCompletion
{
    public required InteractionResolutionKind Kind { get; init; }
    public required string Actor { get; init; }
    public string? ChoiceId { get; init; }
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    public string? Message { get; init; }

    /// <summary>
    /// The init accessor is internal, so only this assembly can set the fingerprint, while
    /// JsonInclude keeps it in System.Text.Json output.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    public string? DeliveryFingerprint { get; internal init; }
}
