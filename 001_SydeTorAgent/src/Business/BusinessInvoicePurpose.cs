namespace SydeTor.Agent.Business;

/// <summary>One line of an invoice.</summary>
public sealed record BusinessInvoiceLine(string Description, decimal Amount);

/// <summary>
/// Snapshot of an issued invoice. <see cref="ContentHash"/> identifies its content.
/// </summary>
public sealed record BusinessInvoiceIssue(
    Guid InvoiceId,
    string Number,
    string ContentHash,
    string Purpose,
    string Subject,
    string PlainText);
