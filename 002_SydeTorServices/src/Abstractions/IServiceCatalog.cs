namespace SydeTor.Services.Abstractions;

/// <summary>
/// The centre of the Services capability. It owns registration, semantic retrieval, and
/// invocation, but deliberately does not know how an HTTP API, an MCP tool, a reasoner, or a
/// C# function is executed. Those are adapters; the model no longer has to carry every service
/// schema in its context just to know what is available.
/// </summary>
public interface IServiceCatalog
{
    Task InitializeAsync(CancellationToken ct = default);
    /// <summary>
    /// The secret is optional. A service can be added without one.
    /// </summary>
    Task<ServiceDefinition> AddAsync(ServiceDefinition service, string? secret = null, CancellationToken ct = default);
    Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// A null kind searches all kinds. The limit defaults to 8.
    /// </summary>
    Task<IReadOnlyList<ServiceDefinition>> SearchAsync(string query, ServiceKind? kind = null, int limit = 8, CancellationToken ct = default);
    /// <summary>
    /// Takes either an id or a name, like CallAsync. DeleteAsync takes an id only.
    /// </summary>
    Task<ServiceDefinition?> GetAsync(string idOrName, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
    Task<ServiceCallResult> CallAsync(string idOrName, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default);
    /// <summary>Invokes an already fetched and service-access-authorized snapshot without reloading it.</summary>
    Task<ServiceCallResult> CallAuthorizedSnapshotAsync(ServiceDefinition authorizedSnapshot, IReadOnlyDictionary<string, object?> args, CancellationToken ct = default);
}
