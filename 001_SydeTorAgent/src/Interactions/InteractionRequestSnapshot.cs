using System;
using System.Collections.Generic;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Interactions;

/// <summary>Immutable API view of an interaction request.</summary>
public sealed record InteractionRequestSnapshot(
    string InteractionId,
    string PartitionKey,
    string? CallerRequestId,
    InteractionRequestKind Kind,
    InteractionRequestState State,
    bool IsBlocking,
    string Title,
    string Prompt,
    string? ThreadId,
    Guid? TurnId,
    string? ObjectiveId,
    string? AgentId,
    string OwnerKind,
    string? OwnerId,
    IReadOnlyList<InteractionChoice> Choices,
    IReadOnlyList<InteractionFormField> FormFields,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset? ResolvedUtc,
    InteractionRequestCompletion? Resolution,
    long Cursor)
{
    /// <summary>Steering target captured with the request.</summary>
    public CapturedSteeringTarget? SteeringTarget { get; init; }
}
