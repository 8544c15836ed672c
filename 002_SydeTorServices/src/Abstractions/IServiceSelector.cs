namespace SydeTor.Services.Abstractions;

/// <summary>
/// Turns ambiguous surface language into a bounded candidate set. Retrieval limits what is
/// sent model-side; selection names provenance for any service call. Implementations may choose
/// the primary result, but the snapshot provenance it resolves remains the semantic contract.
/// </summary>
public interface IServiceSelector
{
    /// <summary>
    /// Chooses from the candidates handed in. The limit bounds the count, and a null kind names no
    /// kind.
    /// </summary>
    Task<IReadOnlyList<ServiceDefinition>> SelectAsync(
        string query,
        IReadOnlyList<ServiceDefinition> candidates,
        ServiceKind? kind,
        int limit,
        CancellationToken ct = default);
}
