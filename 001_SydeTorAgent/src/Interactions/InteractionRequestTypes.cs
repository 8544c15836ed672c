/*
 * Declares interaction requests, such as approvals, clarifications and credential prompts,
 * together with their lifecycle states and resolution kinds. The store takes a partition key on
 * every call. The service exposes a single PartitionKey property and otherwise mirrors the store's
 * methods without that argument. Requests can be fetched by their own id or by the caller's
 * request id, listed while pending, read as changes after a cursor in pages sized by take (200 by
 * default), and completed with a completion record.
 */
namespace SydeTor.Agent.Interactions;

public enum InteractionRequestKind
{
    Approval,
    Clarification,
    CredentialOrLogin,
    ReviewOrDecision,
    Other,
    QueuedChatUpdate
}

public enum InteractionRequestState
{
    Pending,
    Resolved,
    Cancelled,
    Superseded
}

/// <summary>
/// Cancelled and Superseded appear both as request states and as resolution kinds.
/// </summary>
public enum InteractionResolutionKind
{
    Approved,
    Denied,
    Submitted,
    Acknowledged,
    Cancelled,
    Superseded
}

public interface IInteractionRequestService
{
    string PartitionKey { get; }
    Task<InteractionRequestSnapshot> CreateAsync(
        InteractionRequestCreate request, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetAsync(
        string interactionId, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetByCallerIdAsync(
        string callerRequestId, CancellationToken ct = default);
    Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(
        InteractionRequestQuery? query = null, CancellationToken ct = default);
    Task<InteractionRequestPage> ReadChangesAsync(
        InteractionRequestCursor after, int take = 200, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> CompleteAsync(
        string interactionId, InteractionRequestCompletion completion, CancellationToken ct = default);
}

public interface IInteractionRequestStore
{
    Task<InteractionRequestSnapshot> CreateAsync(
        InteractionRequestCreate request, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetAsync(
        string partitionKey, string interactionId, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> GetByCallerIdAsync(
        string partitionKey, string callerRequestId, CancellationToken ct = default);
    Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(
        string partitionKey, InteractionRequestQuery? query = null, CancellationToken ct = default);
    Task<InteractionRequestPage> ReadChangesAsync(
        string partitionKey, InteractionRequestCursor after, int take = 200, CancellationToken ct = default);
    Task<InteractionRequestSnapshot> CompleteAsync(
        string partitionKey, string interactionId, InteractionRequestCompletion completion,
        CancellationToken ct = default);
}
