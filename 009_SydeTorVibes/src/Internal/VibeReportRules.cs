/*
 * Reports may aggregate only Number or Currency fields, or any computed field; null never
 * qualifies.
 */
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

internal static class VibeReportRules
{
    public static bool CanAggregateValue(VibeField field) =>
        field is not null
            && (field.Type is VibeFieldType.Number
                or VibeFieldType.Currency
                || field.IsComputed);
}
