namespace SydeTor.Services.Abstractions;

/// <summary>
/// Persistence for the Services catalog. Separate from the search engine on purpose:
/// a different engine draws the nearest catalogued record, not an immutable
/// embedding snapshot. The active selection is resolved at execution:
/// re-embedding routes future searches to the new model without orphaning snapshot
/// provenance or rewriting path bindings.
/// </summary>
public interface IServiceStore
{
    /// <summary>Idempotent startup integrity check only.</summary>
    Task InitializeAsync(CancellationToken ct = default);
    /// <summary>
    /// Persists the definition only. Search indexing is not part of this contract.
    /// </summary>
    Task SaveAsync(ServiceDefinition service, CancellationToken ct = default);
    /// <summary>
    /// A lookup returns null when nothing matches. Id and name are separate lookups, so resolving
    /// either one means trying both.
    /// </summary>
    Task<ServiceDefinition?> GetAsync(string id, CancellationToken ct = default);
    Task<ServiceDefinition?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
