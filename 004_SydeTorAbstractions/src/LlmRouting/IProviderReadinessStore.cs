/*
 * Holds readiness records keyed by provider name: Record writes, TryGet and Snapshot read with an
 * optional maxAge, Invalidate drops one provider and InvalidateAll drops every provider.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Session-scoped observation cache. Reads are non-blocking and never
/// authorize mutation; future probe execution is explicitly separate.
/// </summary>
public interface IProviderReadinessStore
{
    long Version { get; }

    ProviderReadinessRecord? TryGet(
        string providerName,
        TimeSpan? maxAge = null);

    IReadOnlyList<ProviderReadinessRecord> Snapshot(
        TimeSpan? maxAge = null);

    void Record(ProviderReadinessRecord record);
    void Invalidate(string providerName);
    void InvalidateAll();
}
