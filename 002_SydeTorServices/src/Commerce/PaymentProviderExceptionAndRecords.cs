/*
 * Declares an exception that carries a PaymentProviderFailure alongside its message, and three
 * positional records that hold invoice, charge and subscription fields as immutable values
 * compared by value.
 */
using System;
using SydeTor.Abstractions;
using SydeTor.Agent;

namespace SydeTor.Services.Commerce;

/// <summary>
/// The message goes to the base Exception, and the failure stays available in Failure to any code
/// that catches it.
/// </summary>
public sealed class PaymentProviderException(string message, PaymentProviderFailure failure) : Exception(message)
{
    public PaymentProviderFailure Failure { get; } = failure;
}

/// <summary>
/// Optional fields such as Number and DueAtUtc are nullable, but the four amount fields are
/// non-nullable longs and always hold a value.
/// </summary>
public sealed record PaymentInvoiceRecord(
    string ExternalId,
    string? CustomerExternalId,
    string? Number,
    string Status,
    string? Currency,
    long TotalMinor,
    long AmountDueMinor,
    long AmountPaidMinor,
    long AmountRemainingMinor,
    DateTime CreatedAtUtc,
    DateTime? DueAtUtc,
    DateTime? PaidAtUtc);

public sealed record PaymentChargeRecord(
    string ExternalId,
    string? CustomerExternalId,
    string? InvoiceExternalId,
    string Status,
    string? Currency,
    long AmountMinor,
    long AmountRefundedMinor,
    bool Paid,
    bool Refunded,
    string? Description,
    DateTime CreatedAtUtc);

/// <summary>
/// Unlike the other two records, CustomerExternalId is non-nullable here, while AmountMinor and the
/// interval fields are nullable.
/// </summary>
public sealed record PaymentSubscriptionRecord(
    string ExternalId,
    string CustomerExternalId,
    string Status,
    string? Currency,
    long? AmountMinor,
    string? Interval,
    int? IntervalCount,
    string? PlanName,
    bool CancelAtPeriodEnd,
    DateTime CreatedAtUtc,
    DateTime? CurrentPeriodEndUtc,
    DateTime? CanceledAtUtc);
