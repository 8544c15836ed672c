/*
 * Binds an interaction request store to one partition key, which is fixed at construction. Every
 * read, list, change-feed and completion call passes that key to the store. A create is forwarded
 * only when the request's own partition matches it.
 */
namespace SydeTor.Agent.Interactions;

/// <summary>
/// The store's operations bound to one partition. A create request naming another partition is
/// refused rather than passed on.
/// </summary>
public sealed class InteractionRequestService : IInteractionRequestService
{
    private readonly IInteractionRequestStore _store;

    public InteractionRequestService(IInteractionRequestStore store, string partitionKey)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(partitionKey);
        _store = store;
        // Stored trimmed, so " tenant " and "tenant" bind the same partition.
        PartitionKey = partitionKey.Trim();
    }

    public string PartitionKey { get; }

    public Task<InteractionRequestSnapshot> CreateAsync(InteractionRequestCreate request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both sides are compared trimmed and case-sensitively, so "Tenant" against "tenant" is
        // refused. A null request partition becomes null and is refused too.
        if (!string.Equals(request.PartitionKey?.Trim(), PartitionKey, StringComparison.Ordinal))
            throw new ArgumentException("The request names a different partition than this service.", nameof(request));
        return _store.CreateAsync(request, ct);
    }

    /// <summary>
    /// Callers pass only ids; the bound key is always supplied here, so these methods cannot
    /// address another partition.
    /// </summary>
    public Task<InteractionRequestSnapshot?> GetAsync(string interactionId, CancellationToken ct = default)
        => _store.GetAsync(PartitionKey, interactionId, ct);

    public Task<InteractionRequestSnapshot?> GetByCallerIdAsync(string callerRequestId, CancellationToken ct = default)
        => _store.GetByCallerIdAsync(PartitionKey, callerRequestId, ct);

    public Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(InteractionRequestQuery? query = null, CancellationToken ct = default)
        => _store.ListPendingAsync(PartitionKey, query, ct);

    public Task<InteractionRequestPage> ReadChangesAsync(InteractionRequestCursor after, int take = 200, CancellationToken ct = default)
        => _store.ReadChangesAsync(PartitionKey, after, take, ct);

    public Task<InteractionRequestSnapshot> CompleteAsync(string interactionId, InteractionRequestCompletion completion, CancellationToken ct = default)
        => _store.CompleteAsync(PartitionKey, interactionId, completion, ct);
}
