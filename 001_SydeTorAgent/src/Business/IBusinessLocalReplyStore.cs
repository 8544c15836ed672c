namespace SydeTor.Agent.Business;

/// <summary>Local mail store read by BusinessIndependentReplyReader; a null header means no such message in the scope.</summary>
public interface IBusinessLocalReplyStore
{
    Task<BusinessLocalReplyHeader?> ReadHeaderAsync(BusinessLocalReplyScope scope, string sourceMessageId, CancellationToken ct);
    Task<string?> ReadBodyAsync(BusinessLocalReplyScope scope, BusinessLocalReplyHeader header, CancellationToken ct);
}
