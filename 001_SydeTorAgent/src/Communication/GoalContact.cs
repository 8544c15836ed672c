using System;

namespace SydeTor.Agent.Communication;

/// <summary>
/// One addressable goal known from the local supervising swarm. The conversation
/// identity stays separate from the mutable goal text, and no completion dates are
/// inferred at this boundary.
/// </summary>
public sealed record GoalContact(
    Guid GoalId,
    string ConversationId,
    string Name,
    string Handle,
    string RepositoryRoot,
    string Status,
    long Revision)
{
    public bool IsClosed { get; init; }
    public long? GoalVersion { get; init; }
    public long? GoalEventSequence { get; init; }
    public string? StatusDetail { get; init; }
    public string? Blocker { get; init; }
    public string? LastRecordedUpdate { get; init; }
}
