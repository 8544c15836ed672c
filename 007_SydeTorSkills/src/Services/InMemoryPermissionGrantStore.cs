using System.Collections.Concurrent;
using SydeTor.Skills.Abstractions;

namespace SydeTor.Skills.Services;

/// <summary>
/// Default implementation of <see cref="IPermissionGrantStore"/>.
/// Stores grants in a <see cref="ConcurrentDictionary{TKey,TValue}"/>; replace
/// with your own implementation for persistent storage.
/// </summary>
public sealed class InMemoryPermissionGrantStore : IPermissionGrantStore
{
    /// <summary>
    /// A concurrent set; the byte is ignored. Ordinal keys make permission IDs case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _granted =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns a copy that later grants or revokes do not change.
    /// </summary>
    public Task<IReadOnlySet<string>> GetGrantedPermissionsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlySet<string>>(_granted.Keys.ToHashSet(StringComparer.Ordinal));

    public Task GrantAsync(IEnumerable<string> permissionIds, CancellationToken ct = default)
    {
        // Blank IDs are skipped; repeated grants are harmless.
        foreach (var id in permissionIds)
            if (!string.IsNullOrWhiteSpace(id))
                _granted[id] = 0;
        return Task.CompletedTask;
    }

    public Task RevokeAsync(string permissionId, CancellationToken ct = default)
    {
        _granted.TryRemove(permissionId, out _);
        return Task.CompletedTask;
    }
}
