namespace SydeTor.Abstractions.Context;

/// <summary>
/// Shared mutable state handed to read-time context lanes. It keeps lane code
/// composable while the pack service remains the sole owner of diagnostics.
/// </summary>
public sealed class ContextLaneExecutionContext
{
    private readonly Action<string> _recordFailure;
    private readonly Action<int> _recordExpansionRound;

    public ContextLaneExecutionContext(
        ContextPackRequest request,
        ContextQueryPlan plan,
        DateTimeOffset now,
        IReadOnlyList<ContextItem> seedItems,
        IReadOnlyList<ContextSource> seedSources,
        List<ContextItem> items,
        List<ContextSource> sources,
        Action<string> recordFailure,
        Action<int> recordExpansionRound,
        ContextTermFrequencies? termFrequencies = null)
    {
        Request = request;
        Plan = plan;
        Now = now;
        SeedItems = seedItems;
        SeedSources = seedSources;
        Items = items;
        Sources = sources;
        _recordFailure = recordFailure;
        _recordExpansionRound = recordExpansionRound;
        TermFrequencies = termFrequencies;
    }

    public ContextPackRequest Request { get; }

    public ContextQueryPlan Plan { get; }

    public DateTimeOffset Now { get; }

    /// <summary>
    /// Corpus term frequencies shared with the lanes, or
    /// <see langword="null"/> when none were supplied.
    /// </summary>
    public ContextTermFrequencies? TermFrequencies { get; }

    public IReadOnlyList<ContextItem> SeedItems { get; }

    public IReadOnlyList<ContextSource> SeedSources { get; }

    public List<ContextItem> Items { get; }

    public List<ContextSource> Sources { get; }

    public void RecordFailure(string reason) => _recordFailure(reason);

    public void RecordExpansionRound(int round) => _recordExpansionRound(round);
}
