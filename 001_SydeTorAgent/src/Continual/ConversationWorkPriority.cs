namespace SydeTor.Agent.Continual;

/// <summary>
/// Selects the newest queryable row per conversation without reading a table
/// history into memory. Persistence-specific providers supply the active-only
/// query.
/// </summary>
public static class ConversationWorkPriority
{
    /// <summary>
    /// Keeps a row only if it sorts first in its conversation by RequestedAtUtc, then Id, both
    /// descending, so rows with equal timestamps still yield exactly one winner.
    /// </summary>
    public static IQueryable<Candidate> Latest(IQueryable<Candidate> active) =>
        active.Where(work => active.Where(other => other.ConversationId == work.ConversationId)
            .OrderByDescending(other => other.RequestedAtUtc)
            .ThenByDescending(other => other.Id)
            .Select(other => other.Id)
            .FirstOrDefault() == work.Id);

    public sealed record Candidate
    {
        public Guid Id { get; init; }
        public string ConversationId { get; init; } = "";
        public DateTime RequestedAtUtc { get; init; }
    }
}
