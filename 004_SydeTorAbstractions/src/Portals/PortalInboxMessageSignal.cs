/*
 * Defines one positional record, so instances compare by value and expose init-only properties
 * named after its constructor parameters.
 */
namespace SydeTor.Abstractions.Portals;

/// <summary>
/// Callers who omit the trailing arguments get a null SenderAddress and all four flags false.
/// </summary>
public sealed record PortalInboxMessageSignal(
    Guid AccountId,
    Guid MessageId,
    string OwnerEmailAddress,
    string SenderDomain,
    string SenderDisplayName,
    string Subject,
    string Preview,
    DateTime ReceivedUtc,
    string? SenderAddress = null,
    bool IsReplyOrThreadContinuation = false,
    bool IsInRepliedThread = false,
    bool HasMailingListHeader = false,
    bool IsAutoSubmitted = false);
