/*
 * Decides the next step for an inquiry follow-up, checks message text limits, and runs a send
 * whose record step can fail without repeating the send.
 */
namespace SydeTor.Agent.Marketing;

public static class InquiryFollowUpPolicy
{
 /// <summary>
 /// The order of checks matters: finished states win, then in-flight states, then stop signals,
 /// then waiting conditions. For example, Dispatching with replied true yields Reconcile, not Stop.
 /// </summary>
 public static InquiryNextAction Decide(InquiryDeliveryState state,bool suppressed,bool replied,bool taskClosed,bool authorized,bool mailboxObserved,bool previousSent,DateTime dueUtc,DateTime nowUtc)
 { if(state==InquiryDeliveryState.Sent||state==InquiryDeliveryState.Stopped)return InquiryNextAction.Done;if(state==InquiryDeliveryState.Dispatching||state==InquiryDeliveryState.Uncertain)return InquiryNextAction.Reconcile;if(suppressed||replied||taskClosed)return InquiryNextAction.Stop;if(!authorized||!mailboxObserved||!previousSent||dueUtc>nowUtc)return InquiryNextAction.Wait;return InquiryNextAction.Send; }
 public static void ValidateText(string subject,string body,string? followUp)
 { if(string.IsNullOrWhiteSpace(subject)||subject.Length>200||subject.Any(char.IsControl)||string.IsNullOrWhiteSpace(body)||body.Length>4000||followUp?.Length>4000)throw new ArgumentException("Provide a subject (200 characters) and approved plain text (4000 characters per message).");}
 /// <summary>
 /// An exception from dispatchOnce propagates and recordCopy is skipped, while any exception from
 /// recordCopy is swallowed.
 /// </summary>
 public static async Task SendOnceThenRecordCopyAsync(Func<Task> dispatchOnce,Func<Task> recordCopy)
 {
  await dispatchOnce().ConfigureAwait(false);
  try{await recordCopy().ConfigureAwait(false);}catch{/* A saved sent gate cannot be retracted and must never retrigger a mailbox action. */}
 }
}
