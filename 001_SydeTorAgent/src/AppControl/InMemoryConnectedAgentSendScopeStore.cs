/*
 * Keeps send scopes and their uses in memory, in two concurrent dictionaries. Saving deduplicates
 * by ScopeHash: if a scope with that hash is still active at the new scope's CreatedUtc, the save
 * returns that scope instead. Revoking swaps in a copy of the record with RevokedUtc set. Uses are
 * keyed by the pair of scope and operation, so recording the same pair again keeps the first
 * timestamp. Counting includes only uses at or after the given instant.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.AppControl;

/// <summary>Small test/helper store only; composition wires the durable one.</summary>
public sealed class InMemoryConnectedAgentSendScopeStore : IConnectedAgentSendScopeStore
{

    /// <summary>
    /// Scopes keyed by their Id; a revoked scope stays here, carrying its RevokedUtc.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConnectedAgentSendScope> _scopes = new();

    /// <summary>
    /// One entry per scope and operation pair, holding the time that use was recorded.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid ScopeId, Guid OperationId), DateTimeOffset> _uses = new();

    public Task<IReadOnlyList<ConnectedAgentSendScope>> ListAsync(Guid? grantId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ConnectedAgentSendScope>>(_scopes.Values
            .Where(s => !grantId.HasValue || s.GrantId == grantId.Value)
            .OrderBy(s => s.CreatedUtc)
            .ToArray());

    public Task<ConnectedAgentSendScope> SaveAsync(ConnectedAgentSendScope scope, CancellationToken ct = default)
    {
        // The caller may get back a different scope, with a different Id, than the one passed in.
        // This happens when an active scope with the same hash exists at the new scope's creation
        // time.
        var existing = _scopes.Values.FirstOrDefault(s =>
            s.ScopeHash == scope.ScopeHash && s.IsActive(scope.CreatedUtc));
        if (existing is not null) return Task.FromResult(existing);
        _scopes[scope.Id] = scope;
        return Task.FromResult(scope);
    }

    public Task<bool> RevokeAsync(Guid scopeId, DateTimeOffset revokedUtc, CancellationToken ct = default)
    {
        // An unknown id, or a scope already revoked, returns false and leaves the first revocation
        // time unchanged.
        if (!_scopes.TryGetValue(scopeId, out var scope) || scope.RevokedUtc.HasValue)
            return Task.FromResult(false);
        _scopes[scopeId] = scope with { RevokedUtc = revokedUtc };
        return Task.FromResult(true);
    }

    /// <summary>
    /// The bound is inclusive: a use recorded exactly at sinceUtc is counted.
    /// </summary>
    public Task<int> CountUsesAsync(Guid scopeId, DateTimeOffset sinceUtc, CancellationToken ct = default) =>
        Task.FromResult(_uses.Count(u => u.Key.ScopeId == scopeId && u.Value >= sinceUtc));

    public Task RecordUseAsync(Guid scopeId, Guid operationId, DateTimeOffset usedUtc, CancellationToken ct = default)
    {
        // TryAdd ignores a repeat of the same scope and operation, so replays do not inflate
        // CountUsesAsync.
        _uses.TryAdd((scopeId, operationId), usedUtc);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when no use was ever recorded for the operation.
    /// </summary>
    public Task<Guid?> FindUseScopeAsync(Guid operationId, CancellationToken ct = default) =>
        Task.FromResult(_uses.Keys.Where(k => k.OperationId == operationId).Select(k => (Guid?)k.ScopeId).FirstOrDefault());
}
