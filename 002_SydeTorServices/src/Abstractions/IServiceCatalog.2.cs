/*
 * Defines a catalog of service definitions: initialize it, add a definition with an optional
 * secret, then list, search, look up, delete or call services.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceCatalog
{
    Task InitializeAsync(CancellationToken ct = default);

    Task<ServiceDefinition> AddAsync(
        ServiceDefinition service,
        string? secret = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// The kind filter is optional and limit defaults to 8 when no value is passed.
    /// </summary>
    Task<IReadOnlyList<ServiceDefinition>> SearchAsync(
        string query,
        ServiceKind? kind = null,
        int limit = 8,
        CancellationToken ct = default);

    /// <summary>
    /// Lookup and call take an id or a name, while DeleteAsync takes an id only.
    /// </summary>
    Task<ServiceDefinition?> GetAsync(string idOrName, CancellationToken ct = default);

    Task DeleteAsync(string id, CancellationToken ct = default);

    Task<ServiceCallResult> CallAsync(
        string idOrName,
        IReadOnlyDictionary<string, object?> args,
        CancellationToken ct = default);
}
