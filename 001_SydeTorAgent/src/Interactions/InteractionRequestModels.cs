/*
 * Models requests that need a person: approvals, clarifications, logins, reviews and queued chat
 * updates. Each request has a lifecycle state and a resolution kind. A store takes a partition key
 * on every call, and a service carries one partition of its own. Requests are created, fetched by
 * id or by a caller-supplied id, listed while pending, read as a change feed after a cursor, and
 * completed.
 */
using System.Text.Json;

namespace SydeTor.Agent.Interactions;

public enum InteractionRequestState { Pending, Resolved, Cancelled, Superseded }

/// <summary>
/// Approval through Other take 0 to 4 by their position, and QueuedChatUpdate pins 5. A member
/// inserted above QueuedChatUpdate would shift the earlier numbers but not its own.
/// </summary>
public enum InteractionRequestKind
{
    Approval,
    Clarification,
    CredentialOrLogin,
    ReviewOrDecision,
    Other,
    // Producer-native review work for the current local desktop user. It is not
    // available to external clients and has no provider-attention lifecycle.
    QueuedChatUpdate = 5,
}

public enum InteractionResolutionKind { Approved, Denied, Submitted, Acknowledged, Cancelled, Superseded }

public interface IInteractionRequestStore
{
    Task<InteractionRequestSnapshot> CreateAsync(InteractionRequestCreate request, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetAsync(string partitionKey, string interactionId, CancellationToken ct = default);
    /// <summary>
    /// Looks a request up by the id the caller gave at creation instead of the store's interaction
    /// id, within one partition.
    /// </summary>
    Task<InteractionRequestSnapshot> GetByCallerIdAsync(string partitionKey, string callerRequestId, CancellationToken ct = default);
    Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(string partitionKey, InteractionRequestQuery? query = null, CancellationToken ct = default);
    /// <summary>
    /// Reads the requests changed after the cursor, taking up to take at a time (200 unless the
    /// caller says otherwise).
    /// </summary>
    Task<InteractionRequestPage> ReadChangesAsync(string partitionKey, InteractionRequestCursor after, int take = 200, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> CompleteAsync(string partitionKey, string interactionId, InteractionRequestCompletion completion, CancellationToken ct = default);
}

/// <summary>
/// Offers the store's operations with the partition fixed by PartitionKey, so callers of the
/// service never pass a partition themselves.
/// </summary>
public interface IInteractionRequestService
{
    string PartitionKey { get; }
    Task<InteractionRequestSnapshot> CreateAsync(InteractionRequestCreate request, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetAsync(string interactionId, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetByCallerIdAsync(string callerRequestId, CancellationToken ct = default);
    Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(InteractionRequestQuery? query = null, CancellationToken ct = default);
    Task<InteractionRequestPage> ReadChangesAsync(InteractionRequestCursor after, int take = 200, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> CompleteAsync(string interactionId, InteractionRequestCompletion completion, CancellationToken ct = default);
}
