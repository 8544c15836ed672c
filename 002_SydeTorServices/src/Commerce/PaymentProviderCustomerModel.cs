namespace SydeTor.Services.Commerce;

/// <summary>
/// Outcome of <see cref="IPaymentProviderReader.CheckKey"/>.
/// The key itself is never echoed back — only a masked hint for display.
/// </summary>
public sealed record PaymentKeyCheck(
    bool Accepted,
    bool IsLiveMode,
    string? Problem,
    string? KeyHint);

/// <summary>
/// Basic account details. IsLiveMode is reported here on its own, separately from the mode flag in
/// PaymentKeyCheck.
/// </summary>
public sealed record PaymentAccountInfo(
    string AccountId,
    string? DisplayName,
    bool IsLiveMode);

/// <summary>
/// Per-class caps for <see cref="IPaymentProviderReader.ReadSnapshotAsync"/>.
/// Accounts can hold a long history, so an unbounded read could grow without
/// limit; once a cap is hit the class is cut at the cap and
/// flagged <see cref="PaymentRecordList{T}.Truncated"/> rather than failing the
/// whole provider.
/// </summary>
public sealed record PaymentSnapshotLimits(
    int MaxPerKind = 2000)
{
    /// <summary>
    /// Shared instance built from the parameter defaults, so each kind is capped at 2000 records.
    /// Records compare by value, so new PaymentSnapshotLimits() equals Default.
    /// </summary>
    public static PaymentSnapshotLimits Default { get; } = new();
}

/// <summary>One class of records plus whether it was cut at its cap.</summary>
public sealed record PaymentRecordList<T>(
    IReadOnlyList<T> Items,
    bool Truncated);

/// <summary>
/// A full read-back of the provider's view of the account.
/// This is the ground truth the convergence pass verifies — not what our own
/// ledger already believes.
/// </summary>
public sealed record PaymentProviderSnapshot(
    PaymentRecordList<PaymentCustomerRecord> Customers,
    PaymentRecordList<PaymentInvoiceRecord> Invoices,
    PaymentRecordList<PaymentChargeRecord> Payments,
    PaymentRecordList<PaymentSubscriptionRecord> Subscriptions,
    DateTime ReadAtUtc);

/// <summary>
/// One customer as the provider reports it. ExternalId is the provider's identifier, and Email,
/// Name and Currency may each be null.
/// </summary>
public sealed record PaymentCustomerRecord(
    string ExternalId,
    string? Email,
    string? Name,
    string? Currency,
    bool Delinquent,
    DateTime CreatedAtUtc);
