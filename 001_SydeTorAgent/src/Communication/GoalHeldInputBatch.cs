namespace SydeTor.Agent.Communication;

/// <summary>Authority for one ordered message observed while Objective v2 work was in flight.</summary>
/// <param name="MessageId">Exact message authority.</param>
/// <param name="Position">Durable inbox position when supplied by the message store.</param>
/// <param name="CreatedUtc">Transport creation time and deterministic tie breaker.</param>
public sealed record GoalInputAuthority(string MessageId, int? Position, DateTimeOffset CreatedUtc);

/// <summary>Objective revision and ordered input authorities for a completion preflight.</summary>
/// <param name="ObjectivePosition">Durable v2 position of the objective.</param>
/// <param name="ObjectiveUpdatedUtc">Mutable objective timestamp.</param>
/// <param name="ObjectiveSha256">Canonical current objective digest, used when timestamps tie.</param>
/// <param name="Messages">Exact inbox messages in bytewise MessageId order; positions may be mixed or absent.</param>
public sealed record GoalInputChronology(int ObjectivePosition, DateTimeOffset ObjectiveUpdatedUtc, string ObjectiveSha256, IReadOnlyList<GoalInputAuthority> Messages);

/// <summary>Authoritative inbox messages observed while an Objective v2 phase was in flight.</summary>
/// <param name="GoalId">Opaque goal identity.</param>
/// <param name="Messages">Every added, changed, revoked, delayed, or replayed text input recorded during the turn, in durable MessageId order with its v2 phase and position.</param>
/// <param name="ContextText">Deterministic phase-chronological v2 revision, input, and receiver claim.</param>
public sealed record GoalHeldInputBatch(Guid GoalId, IReadOnlyList<GoalInboxMessage> Messages, string ContextText);
