using System.Globalization;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// Rules of <see cref="VibeFieldType.AutoNumber"/> fields: the value is a literal prefix plus a
/// counter zero-padded to the field's width, assigned by the store when a write carries none.
/// </summary>
public static class VibeAutoNumber
{
    public const int MinPadding = 1;

    public const int MaxPadding = 10;

    /// <summary>True when <paramref name="record"/> carries no value for the field, so the store assigns the next one.</summary>
    public static bool NeedsValue(VibeField field, VibeRecord record) =>
        !record.Values.TryGetValue(field.Name, out var value) || string.IsNullOrWhiteSpace(value?.ToString());

    /// <summary>A prefix from the label's first three letters or digits, e.g. <c>RES-</c> for “Reservation”; empty when the label has none.</summary>
    public static string DerivePrefix(string? label)
    {
        var letters = new string((label ?? string.Empty).Where(char.IsLetterOrDigit).Take(3).ToArray());
        return letters.Length == 0 ? string.Empty : letters.ToUpperInvariant() + "-";
    }

    /// <summary>The padding width kept within <see cref="MinPadding"/>..<see cref="MaxPadding"/>.</summary>
    public static int NormalizePadding(int padding) => Math.Clamp(padding, MinPadding, MaxPadding);

    /// <summary>The field's first value, as a preview, e.g. <c>RES-0001</c>.</summary>
    public static string Sample(VibeField field) =>
        (field.AutoNumberPrefix ?? string.Empty) + 1.ToString(CultureInfo.InvariantCulture).PadLeft(NormalizePadding(field.AutoNumberPadding), '0');
}
