/*
 * Defines async, cancellable storage for named string secrets: set, read (which may return null),
 * check for presence and delete.
 */
namespace SydeTor.Services.Abstractions;

public interface ICredentialStore
{
    Task SetAsync(string name, string secret, CancellationToken ct = default);
    Task<string?> GetAsync(string name, CancellationToken ct = default);
    Task<bool> HasAsync(string name, CancellationToken ct = default);
    Task DeleteAsync(string name, CancellationToken ct = default);
}
