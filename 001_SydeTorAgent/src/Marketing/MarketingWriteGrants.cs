/*
 * Records of an inquiry mailbox's sender identity and observed reply state.
 */
namespace SydeTor.Agent.Marketing;

public sealed record InquiryMailIdentity(Guid ConnectionId,string OwnerUserId,string Sender);
public sealed record InquiryMailObservation(bool Ready,bool HasReply,string? Detail=null);
