/*
 * Records one accepted steering message for a mission, with its author, idempotency key, request
 * digest, sequence, and whether it restarts execution or restricts sources.
 */
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Continual;

public sealed record MissionSteeringReceipt(
    string AuthorId,
    string IdempotencyKey,
    string RequestDigest,
    int ConstraintRevision,
    long Sequence,
    DateTimeOffset AcceptedAtUtc,
    string Message,
    bool RestartExecution,
    bool RestrictsSources)
{
    public AgentSteeringKind Kind { get; init; }
    public long PriorReceiptSequence { get; init; }
    public int? PriorAuthorityRevision { get; init; }
    public AgentTurnSteeringRequest? Request { get; init; }
}
