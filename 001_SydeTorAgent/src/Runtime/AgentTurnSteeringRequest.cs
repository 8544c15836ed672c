using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Runtime;

/// <summary>Supplied only by authenticated adapters; planner and container code cannot create it.</summary>
public sealed record AgentTurnSteeringRequest(
    string ConversationId,
    string ExpectedTurnId,
    string Message,
    string IdempotencyKey,
    string AuthorId)
{
    public Guid? MissionId { get; init; }
    public int? ExpectedConstraintRevision { get; init; }
    public AgentSteeringKind Kind { get; init; }
    public MissionSteeringRestriction? Restriction { get; init; }
}

/// <summary>Additive correction only; it can never grant or delegate authority.</summary>
public sealed record MissionSteeringRestriction
{
    /// <summary>
    /// Nullable with no default, so null stays distinct from an empty list; nothing in this record
    /// reads either case.
    /// </summary>
    public IReadOnlyList<Guid>? AllowedSourceAccountIds { get; init; }
    public bool ReplaceAccountScope { get; init; }
    /// <summary>
    /// Defaults to empty, so a restriction without exclusions yields an empty list rather than
    /// null. AdditionalConstraints works the same way.
    /// </summary>
    public IReadOnlyList<MissionResourceGrant> ResourceExclusions { get; init; } = [];
    public DateOnly? ReminderDueDate { get; init; }
    public string? ReminderTimeZoneId { get; init; }
    public DateTimeOffset? ReminderDueAtUtc { get; init; }
    public IReadOnlyList<string> AdditionalConstraints { get; init; } = [];
}

/// <summary>Single-use ownership ticket for the exactly-one stream executor.</summary>
public sealed record AgentTurnSteeringRegistration(
    string ConversationId,
    Guid DurableTurnId,
    string StreamTurnId,
    Guid? ProfileId,
    Guid? MissionId);

/// <summary>
/// A result built from Accepted alone carries no Reason or revision, since both default to null.
/// </summary>
public sealed record MissionSteeringAuthorityResult(
    bool Accepted,
    string? Reason = null,
    int? ConstraintRevision = null);

/// <summary>A mission steering item whose durable source is currently Submitted.</summary>
public sealed record RecoveredMissionSteering(
    AgentTurnSteeringRequest Request,
    long Sequence,
    int? ConstraintRevision);
