/*
 * Turns integer minor-unit amounts into major-unit decimals and invariant-culture display text,
 * with the listed zero-decimal currency codes matched case-insensitively and left undivided.
 */
using System.Globalization;

namespace SydeTor.Services.Commerce;

/// <summary>Money is stored as integer minor units.</summary>
public static class PaymentAmounts
{
    /// <summary>Currencies Stripe treats as zero-decimal (unit amount is already the whole amount).</summary>
    private static readonly HashSet<string> ZeroDecimal = new(StringComparer.OrdinalIgnoreCase)
    {
        "bif", "clp", "djf", "gnf", "jpy", "kmf", "krw", "mga", "pyg", "rwf", "ugx", "vnd", "vuv", "xaf", "xof", "xpf",
    };

    /// <summary>
    /// A null or unlisted currency divides by 100, so 1234 becomes 12.34, while 1234 jpy stays
    /// 1234.
    /// </summary>
    public static decimal ToMajor(long minor, string currency) =>
        currency is not null && ZeroDecimal.Contains(currency) ? minor : minor / 100m;

    public static string Format(long minor, string currency)
    {
        // A null or blank currency gives no code suffix: Format(1234, null) is "12.34" and
        // Format(1234, " usd ") is "12.34 USD".
        var code = string.IsNullOrWhiteSpace(currency) ? "" : currency.Trim().ToUpperInvariant();
        var major = ToMajor(minor, currency);
        var precision = currency is not null && ZeroDecimal.Contains(currency) ? "N0" : "N2";
        return code.Length == 0
            ? major.ToString(precision, CultureInfo.InvariantCulture)
            : $"{major.ToString(precision, CultureInfo.InvariantCulture)} {code}";
    }
}
