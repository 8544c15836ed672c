/*
 * Persists service definitions after an initialize step: save, fetch by id or by name, list all
 * and delete by id, with both fetches able to return null.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceStore
{
    Task InitializeAsync(CancellationToken ct = default);
    Task SaveAsync(ServiceDefinition service, CancellationToken ct = default);
    Task<ServiceDefinition?> GetAsync(string id, CancellationToken ct = default);
    Task<ServiceDefinition?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<ServiceDefinition>> ListAsync(CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
