/*
 * Follow-up on an inquiry through a personal mailbox. It covers the delivery states, the next
 * actions, and a mailbox contract that checks configuration, observes the thread since the
 * inquiry, and looks for or sends one envelope.
 */
namespace SydeTor.Agent.Marketing;

public enum InquiryDeliveryState { Pending, Dispatching, Uncertain, Sent, Stopped }

public enum InquiryNextAction { Wait, Send, Reconcile, Stop, Done }

public interface IInquiryPersonalMailbox
{
    Task<bool> IsConfiguredAsync(InquiryMailIdentity identity, CancellationToken ct);

    Task<InquiryMailObservation> ObserveAsync(
        InquiryMailIdentity identity,
        string recipient,
        DateTime inquiryUtc,
        IReadOnlyList<string> sentMessageIds,
        CancellationToken ct);

    /// <summary>
    /// Lets a caller check whether an envelope already went out before calling SendOnceAsync again.
    /// </summary>
    Task<bool> FindSentAsync(InquiryMailIdentity identity, InquiryMailEnvelope envelope, CancellationToken ct);

    Task SendOnceAsync(InquiryMailIdentity identity, InquiryMailEnvelope envelope, CancellationToken ct);
}
