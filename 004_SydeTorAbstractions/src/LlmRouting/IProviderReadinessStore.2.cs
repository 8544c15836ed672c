namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Bounded, durable authentication cache for whole-provider availability.
/// Only provider-wide transport results belong here — an account or budget
/// refusal from one request would otherwise suppress all sibling models of that
/// provider for the entire outage window. Authentication expressly satisfies
/// the catalog's "not configured" clause; availability and Unknown do not.
/// </summary>
public interface IProviderReadinessStore
{
    /// <summary>
    /// Routing epoch; InvalidateAll advances it exactly once.
    /// </summary>
    long Version { get; }

    /// <summary>
    /// Null when no record is available for the provider within the optional age limit.
    /// </summary>
    ProviderReadinessRecord? TryGet(string providerName, TimeSpan? maxAge = null);

    IReadOnlyList<ProviderReadinessRecord> Snapshot(TimeSpan? maxAge = null);

    /// <summary>
    /// Only provider-wide transport results belong here, never per-request account or budget
    /// refusals.
    /// </summary>
    void Record(ProviderReadinessRecord record);

    /// <summary>
    /// Drops one provider only; InvalidateAll clears every provider.
    /// </summary>
    void Invalidate(string providerName);

    /// <summary>Forgets every provider and advances the routing epoch once.</summary>
    void InvalidateAll();
}
