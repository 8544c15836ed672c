/*
 * Computes simple statistics over Records at render time and draws them as tiles and bar lists.
 * Number converts stored values of mixed types to double, and Format renders sums and averages.
 * Tile wraps each tile in a region, so the repeated tiles in the loop can share one sequence
 * number. Nothing is cached, so every render recounts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

/// <summary>
/// Dashboard view over the shown records: their count, the total and average of each number field,
/// and how the records split over each choice field.
/// </summary>
public class RecordDashboard : ComponentBase
{
    [Parameter] public VibeAppDefinition App { get; set; } = null!;
    [Parameter] public VibeAppSchema? Entity { get; set; }
    [Parameter] public IReadOnlyList<VibeRecord> Records { get; set; } = Array.Empty<VibeRecord>();

    private VibeAppSchema Schema => Entity ?? App.Schema;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-dashboard");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vibe-dashboard__tiles");
        Tile(builder, 4, Schema.EntityNamePlural, Records.Count.ToString("N0"));
        foreach (var field in Schema.Fields.Where(f => f.Type is VibeFieldType.Number or VibeFieldType.Integer or VibeFieldType.Currency or VibeFieldType.Percent))
        {
            // Values that aren't numeric or can't be parsed are skipped rather than counted as
            // zero, so the average covers only records that hold a number.
            var values = Records.Select(r => Number(r[field.Name])).OfType<double>().ToList();
            // A number field with no usable values gets no tiles.
            if (values.Count == 0) continue;
            var money = field.Type == VibeFieldType.Currency;
            Tile(builder, 5, "Total " + field.Label, Format(values.Sum(), money));
            Tile(builder, 6, "Average " + field.Label, Format(values.Average(), money));
        }
        builder.CloseElement();

        foreach (var field in Schema.Fields.Where(f => f.Type == VibeFieldType.Select))
        {
            // Empty and missing values are counted together under "(none)", and groups are sorted
            // by count, largest first.
            var counts = Records.GroupBy(r => r[field.Name]?.ToString() is { Length: > 0 } v ? v : "(none)")
                .Select(g => (Value: g.Key, Count: g.Count()))
                .OrderByDescending(g => g.Count)
                .ToList();
            // counts is empty only when there are no records, which also keeps the share below
            // from dividing by zero.
            if (counts.Count == 0) continue;
            builder.OpenElement(7, "section");
            builder.AddAttribute(8, "class", "vibe-dashboard__split");
            builder.OpenElement(9, "h3");
            builder.AddContent(10, "By " + field.Label);
            builder.CloseElement();
            foreach (var (value, count) in counts)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "vibe-dashboard__bar");
                // Integer percentage of all shown records, rounded down: 3 of 7 records gives 300
                // / 7 = 42%.
                builder.AddAttribute(13, "style", $"--share:{100 * count / Records.Count}%");
                builder.AddContent(14, $"{value}: {count}");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void Tile(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-dashboard__tile");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, value);
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "vibe-muted");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Strings are parsed with the invariant culture, so a period is the decimal separator whatever
    /// the user's locale; text that won't parse yields null.
    /// </summary>
    private static double? Number(object? value) => value switch
    {
        null => null,
        double d => d,
        long l => l,
        int i => i,
        decimal m => (double)m,
        _ => double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
    };

    /// <summary>
    /// Currency uses the current culture's currency format; other numbers show two decimals with
    /// group separators.
    /// </summary>
    private static string Format(double value, bool money) => money ? value.ToString("C") : value.ToString("N2");
}
