/*
 * Declares a personal-mailbox contract for inquiry follow-up. It checks configuration, observes a
 * recipient's mail from an inquiry time given the ids of messages already sent, finds a sent
 * envelope and sends one. The delivery states and next actions are declared alongside it.
 */
namespace SydeTor.Agent.Marketing;

public interface IInquiryPersonalMailbox
{
    Task<bool> IsConfiguredAsync(InquiryMailIdentity identity, CancellationToken ct);
    Task<InquiryMailObservation> ObserveAsync(InquiryMailIdentity identity, string recipient,
        DateTime inquiryUtc, IReadOnlyList<string> sentMessageIds, CancellationToken ct);
    Task<bool> FindSentAsync(InquiryMailIdentity identity, InquiryMailEnvelope envelope, CancellationToken ct);
    Task SendOnceAsync(InquiryMailIdentity identity, InquiryMailEnvelope envelope, CancellationToken ct);
}

public enum InquiryDeliveryState { Pending, Dispatching, Uncertain, Sent, Stopped }

public enum InquiryNextAction { Wait, Send, Reconcile, Stop, Done }
