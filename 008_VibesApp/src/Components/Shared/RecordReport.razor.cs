/*
 * Draws a report result as a header, an SVG bar chart and a list of rows with a total row, or an
 * empty-state block when there is nothing to show. Bar lengths in both the chart and the list are
 * scaled against the largest aggregate value, with missing values read as zero. The title, totals
 * and value formatting are computed properties, re-evaluated from the current Report on each
 * render.
 */
using Microsoft.AspNetCore.Components;

using Microsoft.AspNetCore.Components.Rendering;

using SydeTor.Vibes.Models;

using System.Globalization;



namespace Vibes.App.Components.Shared;



// Renders a grouped summary as an SVG bar chart followed by a row per group and a total row.

public class RecordReport : ComponentBase

{

    [Parameter] public VibeAppDefinition App { get; set; } = null!;

    [Parameter] public VibeReportResult? Report { get; set; }


    /// <summary>
    /// Each group gets a 14-unit band in the chart's coordinate space; the 10-unit bar sits inside
    /// it, offset 2 units from the band's top.
    /// </summary>
    private const double RowHeight = 14;

    private const double RowGap = 4;


    private double BarHeight => 10;

    /// <summary>
    /// Grows with the row count, e.g. 3 rows give 42; the one-row floor keeps the viewBox height
    /// above zero.
    /// </summary>
    private double ChartHeight => Math.Max(RowHeight, (Report?.Rows.Count ?? 0) * RowHeight);


    protected override void BuildRenderTree(RenderTreeBuilder builder)

    {
        // A null report and a report with no rows both end here, so the code below can assume at
        // least one row.
        if (Report is null || Report.Rows.Count == 0)

        {
            builder.AddMarkupContent(0, "<div class=\"vibe-empty vibe-empty--inline\"><div class=\"vibe-empty__icon\">📊</div>\n        <h2>Nothing to report yet</h2>\n        <p class=\"vibe-muted\">Add some records and this summary will fill in.</p></div>");
            return;
        }


        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "vibe-report");


        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vibe-report__head");
        builder.OpenElement(5, "h3");
        builder.AddContent(6, HeadTitle);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n            ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "vibe-muted");
        builder.AddContent(10, Report.Rows.Count);
        builder.AddMarkupContent(11, " groups · ");
        builder.AddContent(12, TotalCount);
        builder.AddContent(13, " records");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n        ");


        // The viewBox is 100 units wide and preserveAspectRatio none stretches it to the element,
        // so a bar's width in units reads as a percentage of the chart width.
        builder.OpenElement(15, "svg");
        builder.AddAttribute(16, "class", "vibe-report__chart");
        builder.AddAttribute(17, "viewBox", "0 0 100 " + ChartHeight);
        builder.AddAttribute(18, "preserveAspectRatio", "none");
        builder.AddAttribute(19, "role", "img");
        builder.AddAttribute(20, "aria-label", HeadTitle);

        double y = 0;
        double max = MaxValue;
        foreach (var row in Report.Rows)

        {
            // Width is the row's share of the largest value times 100, e.g. 20 against a max of 50
            // gives 40. Rows at or below zero still get a 0.6 sliver, while a max of zero or less
            // draws every bar at zero width.
            double width = max <= 0 ? 0 : Math.Max(0.6, (row.AggregateValue ?? 0) / max * 100);
            builder.OpenElement(21, "rect");
            builder.AddAttribute(22, "x", "0");
            // F uses the invariant culture so SVG coordinates get a dot decimal separator in any
            // locale.
            builder.AddAttribute(23, "y", F(y + 2));
            builder.AddAttribute(24, "width", F(width));
            builder.AddAttribute(25, "height", F(BarHeight));
            builder.AddAttribute(26, "rx", "0.8");
            builder.AddAttribute(27, "fill", App.AccentColor);
            builder.AddAttribute(28, "opacity", "0.92");
            builder.CloseElement();
            y += RowHeight;
        }

        builder.CloseElement();
        builder.AddMarkupContent(29, "\n\n        ");


        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "vibe-report__rows");

        foreach (var row in Report.Rows)

        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "vibe-report__row");

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "vibe-report__label");
            builder.AddAttribute(36, "title", row.GroupLabel);
            builder.AddContent(37, row.GroupLabel);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n                    ");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "vibe-report__bar");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "vibe-report__fill");
            // Pct gives a rounded whole percent with no minimum, unlike the SVG bar.
            builder.AddAttribute(43, "style", "width:" + Pct(row) + "%; background:" + App.AccentColor);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n                    ");

            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "vibe-report__value");
            builder.AddContent(47, FormatValue(row.AggregateValue));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                    ");

            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "vibe-report__count");
            builder.AddAttribute(51, "title", row.Count + " records");
            builder.AddContent(52, row.Count);
            builder.CloseElement();

            builder.CloseElement();
        }


        // Keeps the four-cell row layout, with an empty bar cell, so the total value and count
        // line up with the group rows.
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "vibe-report__row vibe-report__row--total");
        builder.AddMarkupContent(55, "<span class=\"vibe-report__label\">Total</span>\n                <div class=\"vibe-report__bar\"></div>\n                ");
        builder.OpenElement(56, "span");
        builder.AddAttribute(57, "class", "vibe-report__value");
        builder.AddContent(58, FormatValue(TotalValue));
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n                ");
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "vibe-report__count");
        builder.AddContent(62, TotalCount);
        builder.CloseElement();
        builder.CloseElement();


        builder.CloseElement();
        builder.CloseElement();
    }


    /// <summary>
    /// Count reports read like "Count by Status"; other aggregates add the word and value label,
    /// like "Average Price by Status".
    /// </summary>
    private string HeadTitle => Report is null

        ? string.Empty
        : Report.Aggregate == VibeAggregate.Count
            ? $"Count by {Report.GroupByLabel}"
            : $"{AggregateWord} {Report.ValueLabel} by {Report.GroupByLabel}";


    /// <summary>
    /// Min and Max read as Lowest and Highest; unlisted aggregates and a null report fall back to
    /// Total.
    /// </summary>
    private string AggregateWord => Report?.Aggregate switch

    {

        VibeAggregate.Total => "Total",

        VibeAggregate.Average => "Average",

        VibeAggregate.Min => "Lowest",

        VibeAggregate.Max => "Highest",

        _ => "Total"

    };


    /// <summary>
    /// Missing values count as zero, so all-negative or all-missing values give a max of zero or
    /// less, which both bar renderers draw as empty.
    /// </summary>
    private double MaxValue => Report is { Rows.Count: > 0 }

        ? Report.Rows.Max(r => r.AggregateValue ?? 0)

        : 0;


    private int TotalCount => Report?.Rows.Sum(r => r.Count) ?? 0;


    /// <summary>
    /// Only Count and Total get a summed total; Average, Min, Max and other aggregates give null,
    /// which FormatValue shows as a dash.
    /// </summary>
    private double? TotalValue => Report?.Aggregate switch

    {

        VibeAggregate.Count => TotalCount,

        VibeAggregate.Total => Report!.Rows.Sum(r => r.AggregateValue ?? 0),

        _ => null

    };


    /// <summary>
    /// Example: a value of 1 against a max of 3 rounds to 33.
    /// </summary>
    private int Pct(VibeReportRow row)

    {
        double max = MaxValue;

        if (max <= 0) return 0;

        return (int)Math.Round(100 * (row.AggregateValue ?? 0) / max);
    }


    /// <summary>
    /// Currency formatting applies only when the report marks values as currency and the aggregate
    /// is not Count, since a count is a number of records.
    /// </summary>
    private string FormatValue(double? value)

    {
        if (value == null) return "—";

        if (Report?.ValueIsCurrency == true && Report.Aggregate != VibeAggregate.Count)

        {
            return value.Value.ToString("C", CultureInfo.CurrentCulture);
        }

        // Keeps at most two decimals and drops trailing zeros, e.g. 2.0 shows as 2.
        return value.Value.ToString("0.##", CultureInfo.CurrentCulture);
    }


    private static string F(double v) =>

        v.ToString("0.##", CultureInfo.InvariantCulture);

}
