namespace SydeTor.Agent.Business;

/// <summary>One payment event for one invoice.</summary>
public sealed record BusinessPaymentReceipt(
    string EventId,
    Guid InvoiceId,
    string InvoiceNumber,
    decimal Amount,
    string Currency,
    DateTimeOffset ReceivedAtUtc,
    string ProviderReceiptId);
