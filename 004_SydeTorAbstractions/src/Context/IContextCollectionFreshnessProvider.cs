/*
 * Reports context collection freshness for a pack request, measured against a caller-supplied
 * instant.
 */
namespace SydeTor.Abstractions.Context;

public interface IContextCollectionFreshnessProvider
{
    Task<ContextCollectionFreshnessReport> GetFreshnessAsync(
        ContextPackRequest request,
        DateTimeOffset now,
        CancellationToken ct = default);
}
