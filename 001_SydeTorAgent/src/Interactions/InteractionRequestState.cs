namespace SydeTor.Agent.Interactions;

/// <summary>
/// General, host-neutral request categories. Consumers classify by contract, never by display text.
/// </summary>
public enum InteractionRequestKind
{
    /// <summary>
    /// Values are explicit. QueuedChatUpdate is 5 although it is declared after Other, which is 4.
    /// </summary>
    Approval = 0,
    Clarification = 1,
    CredentialOrLogin = 2,
    ReviewOrDecision = 3,
    Other = 4,
    QueuedChatUpdate = 5,
}

/// <summary>
/// Lifecycle state. Historical rows may be superseded; current consumers query only Pending unless
/// durable historical display is explicitly requested.
/// </summary>
public enum InteractionRequestState
{
    /// <summary>
    /// Pending is 0, so an unset state reads as Pending.
    /// </summary>
    Pending = 0,
    Resolved = 1,
    Cancelled = 2,
    Superseded = 3,
}

/// <summary>
/// Cancelled and Superseded appear both as lifecycle states and as resolution kinds.
/// </summary>
public enum InteractionResolutionKind
{
    Approved = 0,
    Denied = 1,
    Submitted = 2,
    Acknowledged = 3,
    Cancelled = 4,
    Superseded = 5,
}
