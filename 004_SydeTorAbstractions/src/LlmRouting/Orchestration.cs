namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Nullable price, context and moderation fields mean the catalog did not report that value, not
/// zero.
/// </summary>
public sealed record LlmCatalogModel(
    string Id,
    int? ContextTokens,
    bool SupportsTools,
    decimal? InputPricePerMillionUsd,
    decimal? OutputPricePerMillionUsd,
    bool? EndpointModerated)
{
    public IReadOnlyList<string> ReasoningEfforts { get; init; }
}

/// <summary>
/// Caps real model calls; safe to share across threads, and a slot once taken is never returned.
/// </summary>
public sealed class LlmPhysicalRequestBudget
{
    private int _consumed;

    public LlmPhysicalRequestBudget(int maximumRequests)
    {
        if (maximumRequests <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumRequests));

        MaximumRequests = maximumRequests;
    }

    public int MaximumRequests { get; }
    public int ConsumedRequests => Volatile.Read(ref _consumed);
    public bool Exhausted => ConsumedRequests >= MaximumRequests;

    public bool TryConsume()
    {
        // Compare-and-swap loop: if another thread changed the count in between, retry, so the
        // count never passes MaximumRequests even under contention.
        while (true)
        {
            var current = Volatile.Read(ref _consumed);
            if (current >= MaximumRequests)
                return false;

            if (Interlocked.CompareExchange(ref _consumed, current + 1, current) == current)
                return true;
        }
    }
}
