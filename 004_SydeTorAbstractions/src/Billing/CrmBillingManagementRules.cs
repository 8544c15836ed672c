/*
 * Checks billing-panel requests and seat changes, vets return links and turns cent amounts into
 * display text, all as pure functions on plain values. Each check returns the first failing
 * message or null, so callers show one problem at a time. Validate and ValidateSeatChange share
 * the same seat ceiling.
 */
using System;
using System.Globalization;

namespace SydeTor.Abstractions.Billing;

/// <summary>
/// Pure validation and display rules for the owner billing panel. Kept free
/// of storage and HTTP so every rule can be exercised on its own.
///
/// <para>
/// <b>Authorization lives in the caller.</b> These rules only shape the
/// request body; they never grant permission.
/// </para>
/// </summary>
public static class CrmBillingManagementRules
{
    public const int MaxSeats = 1000;

    /// <summary>
    /// Returns null when the request is well formed, otherwise the sentence
    /// shown to the owner. Seat counts outside [1, <see cref="MaxSeats"/>]
    /// are rejected for seat changes and upgrades.
    /// </summary>
    public static string? Validate(CrmBillingManagementRequest? request)
    {
        if (request is null) return "Request body is required.";
        if (string.IsNullOrWhiteSpace(request.RequestId) ||
            string.IsNullOrWhiteSpace(request.TenantSlug))
            return "Request id and tenant slug are required.";
        // Checks run in order and the first failure wins, so a non-operator asking for an
        // operator-only action hears that before any seat count is examined.
        if (!CrmBillingActions.IsKnown(request.Action))
            return "Unknown billing action.";
        if (CrmBillingActions.IsOperatorOnly(request.Action) && !request.ActorIsOperator)
            return "Only a platform operator can do that.";
        // A null quantity fails here too. Other actions never read Quantity, so 0 passes for them.
        if ((request.Action == "set-seats"
                 || request.Action == "upgrade-to-crm")
            && (request.Quantity is null or < 1 or > MaxSeats))
            return $"Seats must be between 1 and {MaxSeats}.";
        // A blank interval is accepted. A present value must be month or year after trimming, in
        // any case, so " YEAR " passes.
        if (request.Action == "upgrade-to-crm"
            && !string.IsNullOrWhiteSpace(request.BillingInterval)
            && !string.Equals(request.BillingInterval.Trim(), "month", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(request.BillingInterval.Trim(), "year", StringComparison.OrdinalIgnoreCase))
            return "Billing interval must be month or year.";
        if (request.Action == "refund-latest-payment"
            && string.IsNullOrWhiteSpace(request.ChargeId))
            return "Refresh the subscription and confirm which payment to refund.";
        return null;
    }

    /// <summary>
    /// Seats can never drop below the number of people who can sign in
    /// today. <paramref name="activeHumanUsers"/> is the count of real
    /// people, not reusable login slots.
    /// </summary>
    public static string? ValidateSeatChange(int requestedSeats, int activeHumanUsers)
    {
        if (requestedSeats < 1 || requestedSeats > MaxSeats)
            return $"Seats must be between 1 and {MaxSeats}.";
        // This check runs only after the range check. With 5 active people, a request for 3
        // returns "5 people can sign in today. ..." and a request for 5 succeeds.
        if (requestedSeats < activeHumanUsers)
            return (activeHumanUsers == 1 ? "1 person" : $"{activeHumanUsers} people")
                   + " can sign in today. Disable users before reducing seats below that.";
        return null;
    }

    /// <summary>
    /// Return URLs must be https on <paramref name="tenantHostname"/>. When
    /// <paramref name="allowLoopback"/> is set, an http or https loopback URL
    /// is accepted as well.
    /// </summary>
    public static bool IsAllowedReturnUrl(
        string? returnUrl,
        string? tenantHostname,
        bool allowLoopback = false)
    {
        if (string.IsNullOrWhiteSpace(tenantHostname)
            || !Uri.TryCreate(returnUrl, UriKind.Absolute, out var uri))
            return false;
        // The loopback exemption skips both the https rule and the host match, and it applies only
        // when the caller opts in.
        var localDevelopment = allowLoopback
            && uri.IsLoopback
            && (uri.Scheme is "http" or "https");
        return (uri.Scheme == Uri.UriSchemeHttps || localDevelopment)
               && (string.Equals(uri.Host, tenantHostname.Trim(), StringComparison.OrdinalIgnoreCase)
                   || localDevelopment);
    }

    /// <summary>
    /// Ledger-style money text, for example "$280.00" or
    /// "123.45 EUR" for other currencies. Never floats.
    /// </summary>
    public static string FormatMoney(long cents, string currency = "usd")
    {
        // Decimal division keeps exact cents: 28000 gives "280.00" and 123456789 gives
        // "1,234,567.89".
        var amount = (cents / 100m).ToString("#,##0.00", CultureInfo.InvariantCulture);
        // A null, blank or "usd" currency gets a dollar prefix. Any other code is upper-cased and
        // appended after the amount.
        return string.Equals(currency, "usd", StringComparison.OrdinalIgnoreCase)
               || string.IsNullOrWhiteSpace(currency)
            ? $"${amount}"
            : $"{amount} {currency.ToUpperInvariant()}";
    }
}
