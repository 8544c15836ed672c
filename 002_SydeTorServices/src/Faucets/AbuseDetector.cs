using System.Text.RegularExpressions;

namespace SydeTor.Services.Faucets;

public sealed partial class AbuseDetector
{
    [GeneratedRegex(
        @"(?:^|[\s_-])(?:testimonials?|reviews?|(?:client|customer|success)[\s_-]+stor(?:y|ies)|case[\s_-]+stud(?:y|ies))(?:$|[\s_-])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        100)]
    internal static partial Regex TestimonialRegex();

    [GeneratedRegex(
        @"(?<![A-Za-z0-9._%+@-])[A-Za-z0-9][A-Za-z0-9._%+-]{0,63}@[A-Za-z0-9][A-Za-z0-9.-]{0,252}\.[A-Za-z]{2,63}(?![A-Za-z0-9_@-])",
        RegexOptions.CultureInvariant,
        100)]
    internal static partial Regex EmailAddressRegex();

    [GeneratedRegex(
        @"\b(?:we\s+(?:are|provide|offer|deliver|help|serve|work|speciali[sz]e)|our\s+(?:services|products|solutions|team|company|clients)|I\s+(?:am|provide|offer|help|work|speciali[sz]e))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        100)]
    internal static partial Regex SelfPromotionRegex();
}
