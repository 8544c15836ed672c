/*
 * Defines immutable, init-only records for handing a website order to the back office and
 * reporting what it produced. Defaults fill any request field a caller leaves unset.
 */
namespace SydeTor.Abstractions.Crm;

public sealed record WebsiteOrderIntakeRequest
{
    public string ExternalSource { get; init; } = "website";
    public string ExternalOrderId { get; init; } = string.Empty;
    public string CustomerEmail { get; init; } = string.Empty;
    public string? CustomerFirstName { get; init; }
    public string? CustomerLastName { get; init; }
    public string? CustomerPhone { get; init; }
    public string? CompanyName { get; init; }
    public string? CompanyDomain { get; init; }
    /// <summary>
    /// With nothing set, the order reads as USD, fully paid and unfulfilled, so callers reporting
    /// anything else must override these.
    /// </summary>
    public string Currency { get; init; } = "USD";
    public decimal TotalSale { get; init; }
    public decimal TotalPaid { get; init; }
    public string PaymentStatus { get; init; } = "Paid";
    public string FulfillmentStatus { get; init; } = "Unfulfilled";
    public DateTimeOffset? OrderDateUtc { get; init; }
    public DateTimeOffset? FulfilledAtUtc { get; init; }
    public string? FulfillmentSummary { get; init; }
    public string? Campaign { get; init; }
    public string? SourcePageUrl { get; init; }
    /// <summary>
    /// Both follow-up creations are on by default and must be turned off explicitly.
    /// </summary>
    public bool CreateOnboardingTask { get; init; } = true;
    public bool AutoCreateBusinessCase { get; init; } = true;
    /// <summary>
    /// Starts as an empty array, so an omitted line list is empty rather than null.
    /// </summary>
    public IReadOnlyList<WebsiteOrderLineDto> Lines { get; init; } = Array.Empty<WebsiteOrderLineDto>();
}

public sealed record WebsiteOrderIntakeReceipt
{
    public bool Ok { get; init; }
    public bool Created { get; init; }
    public string IdempotencyKey { get; init; } = string.Empty;
    public long OrderId { get; init; }
    public long ContactId { get; init; }
    public long? CompanyId { get; init; }
    public long? OnboardingTaskId { get; init; }
    public long? BusinessCaseId { get; init; }
    public string OrderStatus { get; init; } = string.Empty;
}
