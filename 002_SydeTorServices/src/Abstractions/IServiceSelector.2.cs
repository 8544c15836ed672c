/*
 * Picks services from the given candidates for a query, with an optional kind filter and a limit.
 */
namespace SydeTor.Services.Abstractions;

public interface IServiceSelector
{
    Task<IReadOnlyList<ServiceDefinition>> SelectAsync(
        string query,
        IReadOnlyList<ServiceDefinition> candidates,
        ServiceKind? kind,
        int limit,
        CancellationToken ct = default);
}
