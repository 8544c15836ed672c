/*
 * Holds the plan codes and cent prices, and derives checkout quantity, operator limit and CRM
 * upgrade totals from a plan code, seat count and billing interval.
 */
using System;

namespace SydeTor.Abstractions.Billing;

/// <summary>
/// Plan codes, prices and limits of the workspace subscriptions.
/// </summary>
public static class WorkspacePlans
{
    public const string Crm = "crm-seat";
    public const string Growth = "growth-workspace-v1";
    public const string LanverelDesktop = "lanverel-desktop-v1";
    public const string BuilderPack = "lanverel-builder-pack-v1";
    public const string SwarmSpan = "swarmspan-onetime-v2";

    public const int CrmMonthlyPerSeatCents = 3900;
    public const int CrmAnnualPerSeatCents = 34800;
    public const int CrmTrialDays = 14;
    public const int LanverelDesktopMonthlyCents = 1900;
    public const int LanverelDesktopAnnualCents = 18000;
    public const int LanverelDesktopOneTimeCents = 14900;
    public const int LanverelDesktopTrialDays = 14;
    public const int SwarmSpanOneTimeCents = 2900;
    public const int BuilderPackAnnualCents = 9900;
    public const int GrowthMonthlyCents = 9900;
    public const int GrowthOperators = 3;
    public const int GrowthProspectsPerSearch = 100;
    public const int GrowthLookupsPerMonth = 1000;

    public static bool IsGrowth(string? code)
        => string.Equals(code, Growth, StringComparison.Ordinal);

    /// <summary>Growth is a flat workspace price; every other plan is billed per seat.</summary>
    public static int CheckoutQuantity(string? code, int seats)
        => IsGrowth(code) ? 1 : Math.Max(1, seats);

    /// <summary>
    /// Growth always allows GrowthOperators (3) whatever the quantity. Other plans allow one
    /// operator per purchased seat.
    /// </summary>
    public static int OperatorLimit(string? code, int quantity)
        => IsGrowth(code) ? GrowthOperators : quantity;

    /// <summary>
    /// Only "year", trimmed and in any case, selects the annual price. Null, "month" or any other
    /// text falls back to the monthly price.
    /// </summary>
    public static int CrmPerSeatCents(string? interval)
        => string.Equals(interval?.Trim(), "year", StringComparison.OrdinalIgnoreCase)
            ? CrmAnnualPerSeatCents
            : CrmMonthlyPerSeatCents;

    /// <summary>
    /// Seat counts below 1 are charged as one seat. For example, 5 seats yearly give 5 × 34800 =
    /// 174000 cents, which FormatMoney shows as "$1,740.00".
    /// </summary>
    public static int CrmUpgradeTotalCents(int seats, string? interval)
        => Math.Max(1, seats) * CrmPerSeatCents(interval);
}
