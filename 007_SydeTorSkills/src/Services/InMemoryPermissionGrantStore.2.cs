/*
 * Keeps granted permission ids in process memory, so grants last only for the life of the process,
 * and all methods finish synchronously.
 */
using System.Collections.Concurrent;
using SydeTor.Skills.Abstractions;

namespace SydeTor.Skills.Services;

public sealed class InMemoryPermissionGrantStore : IPermissionGrantStore
{
    /// <summary>
    /// Used as a concurrent set; the byte values are never read, and ids compare case-sensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _granted = new(StringComparer.Ordinal);

    public Task<IReadOnlySet<string>> GetGrantedPermissionsAsync(CancellationToken ct = default)
    {
        // Returns a copy, so later grants or revokes do not change it.
        IReadOnlySet<string> result = _granted.Keys.ToHashSet(StringComparer.Ordinal);
        return Task.FromResult(result);
    }

    public Task GrantAsync(IEnumerable<string> permissionIds, CancellationToken ct = default)
    {
        foreach (var id in permissionIds)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                // Granting an id twice leaves one entry; blank ids are skipped.
                _granted[id] = 0;
            }
        }
        return Task.CompletedTask;
    }

    public Task RevokeAsync(string permissionId, CancellationToken ct = default)
    {
        // Revoking an id that was never granted does nothing.
        _granted.TryRemove(permissionId, out _);
        return Task.CompletedTask;
    }
}
