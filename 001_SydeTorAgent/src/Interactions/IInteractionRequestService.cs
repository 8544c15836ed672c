/*
 * Defines a durable store of interaction gates and a service over it that is bound to one
 * partition. The two interfaces match method for method, except that each store method takes a
 * partitionKey while the service drops that argument and exposes its own PartitionKey instead.
 * Callers of the service therefore cannot name a different partition per call. Single lookups
 * return a nullable snapshot, so callers must handle a request that is not found.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Interactions;

/// <summary>
/// Durable canonical gates that must survive process restart or replica changes.
/// Implementations own every stale-participation reference check.
/// </summary>
public interface IInteractionRequestStore
{
    Task<InteractionRequestSnapshot> CreateAsync(
        InteractionRequestCreate request,
        CancellationToken ct = default);

    Task<InteractionRequestSnapshot?> GetAsync(
        string partitionKey,
        string interactionId,
        CancellationToken ct = default);

    /// <summary>
    /// Looks a request up by the caller's own request id instead of by interactionId, so a caller
    /// can find a request it created under its own id.
    /// </summary>
    Task<InteractionRequestSnapshot?> GetByCallerIdAsync(
        string partitionKey,
        string callerRequestId,
        CancellationToken ct = default);

    /// <summary>
    /// query is optional and defaults to null; by the lifecycle rules on InteractionRequestState,
    /// this is the read that current consumers use.
    /// </summary>
    Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(
        string partitionKey,
        InteractionRequestQuery? query = null,
        CancellationToken ct = default);

    /// <summary>
    /// Reads changes that come after the given cursor as a page; take defaults to 200.
    /// </summary>
    Task<InteractionRequestPage> ReadChangesAsync(
        string partitionKey,
        InteractionRequestCursor after,
        int take = 200,
        CancellationToken ct = default);

    /// <summary>
    /// Records completion of a request and returns the resulting snapshot.
    /// </summary>
    Task<InteractionRequestSnapshot> CompleteAsync(
        string partitionKey,
        string interactionId,
        InteractionRequestCompletion completion,
        CancellationToken ct = default);
}

/// <summary>
/// Security-bound gate service. Callers select a partition; the store never receives or trusts
/// connection, tenant, owner or session bindings as query fields.
/// </summary>
public interface IInteractionRequestService
{
    /// <summary>
    /// The partition this service instance is bound to; it stands in for the partitionKey argument
    /// that the store methods take.
    /// </summary>
    string PartitionKey { get; }

    Task<InteractionRequestSnapshot> CreateAsync(
        InteractionRequestCreate request,
        CancellationToken ct = default);

    Task<InteractionRequestSnapshot?> GetAsync(string interactionId, CancellationToken ct = default);
    Task<InteractionRequestSnapshot?> GetByCallerIdAsync(string callerRequestId, CancellationToken ct = default);

    Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(
        InteractionRequestQuery? query = null,
        CancellationToken ct = default);

    Task<InteractionRequestPage> ReadChangesAsync(
        InteractionRequestCursor after,
        int take = 200,
        CancellationToken ct = default);

    Task<InteractionRequestSnapshot> CompleteAsync(
        string interactionId,
        InteractionRequestCompletion completion,
        CancellationToken ct = default);
}
