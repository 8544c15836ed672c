namespace SydeTor.Abstractions.Context;

/// <summary>
/// One fact the memory graph holds about the user or their work, with the source record it was
/// read from and the time it holds from. A fact with a state key records the current state of
/// something (an order, a booking) rather than a standing preference.
/// </summary>
public sealed record ContextFact
{
    public required Guid Id { get; init; }
    public string NormalizedKey { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string? StateKey { get; init; }
    public string? StateStatus { get; init; }
    public DateTimeOffset? ValidFrom { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public Guid? SourceAccountId { get; init; }
    public string? SourceRecordId { get; init; }
    public double Confidence { get; init; }
    public bool IsUserConfirmed { get; init; }
}

/// <summary>
/// Which facts to read: candidates by id, limited to the allowed source accounts, as they stood at
/// <see cref="EffectiveAt"/> and as they were known at <see cref="KnownAt"/> (null: now).
/// </summary>
public sealed record ContextFactQuery
{
    public IReadOnlyList<Guid> CandidateFactIds { get; init; } = [];
    public IReadOnlySet<Guid>? AllowedSourceAccountIds { get; init; }
    public DateTimeOffset EffectiveAt { get; init; }
    public DateTimeOffset? KnownAt { get; init; }
    public bool IncludeSensitive { get; init; }
    public bool IncludeSuperseded { get; init; }
    public int Limit { get; init; } = 200;
}

/// <summary>Reads the facts of the memory graph.</summary>
public interface IContextFactRepository
{
    /// <summary>Every fact read from any of the given source records.</summary>
    Task<IReadOnlyList<ContextFact>> ListBySourceRecordIdsAsync(IReadOnlyList<string> sourceRecordIds, CancellationToken ct = default);

    Task<IReadOnlyList<ContextFact>> SearchAsync(ContextFactQuery query, CancellationToken ct = default);
}
