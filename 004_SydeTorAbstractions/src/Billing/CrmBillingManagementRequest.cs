/*
 * The body of an owner billing-panel request and the set of actions it may name.
 */
namespace SydeTor.Abstractions.Billing;

public sealed record CrmBillingManagementRequest
{
    public string RequestId { get; init; } = "";
    public string TenantSlug { get; init; } = "";
    public string Action { get; init; } = "";
    public bool ActorIsOperator { get; init; }
    public int? Quantity { get; init; }
    public string? BillingInterval { get; init; }
    public string? ChargeId { get; init; }
}

/// <summary>Billing actions the panel knows; refunds are reserved to platform operators.</summary>
public static class CrmBillingActions
{
    public const string SetSeats = "set-seats";
    public const string UpgradeToCrm = "upgrade-to-crm";
    public const string RefundLatestPayment = "refund-latest-payment";

    private static readonly HashSet<string> Known = new(StringComparer.Ordinal) { SetSeats, UpgradeToCrm, RefundLatestPayment };

    public static bool IsKnown(string? action) => action is not null && Known.Contains(action);

    public static bool IsOperatorOnly(string? action) => action == RefundLatestPayment;
}
