namespace SydeTor.Vibes.Models;

/// <summary>
/// A report view's computed series: one row per group of <see cref="GroupByLabel"/>, each with its
/// record count and the <see cref="Aggregate"/> of the value field.
/// </summary>
public sealed class VibeReportResult
{
    public VibeAggregate Aggregate { get; set; }

    /// <summary>Label of the field the records are grouped by.</summary>
    public string GroupByLabel { get; set; } = string.Empty;

    /// <summary>Label of the aggregated field; unused for <see cref="VibeAggregate.Count"/>.</summary>
    public string ValueLabel { get; set; } = string.Empty;

    /// <summary>True when the aggregated field holds money.</summary>
    public bool ValueIsCurrency { get; set; }

    public List<VibeReportRow> Rows { get; set; } = [];
}

/// <summary>One group of a <see cref="VibeReportResult"/>.</summary>
public sealed class VibeReportRow
{
    public string GroupLabel { get; set; } = string.Empty;

    public int Count { get; set; }

    /// <summary>The aggregate over the group; null when no record has a value.</summary>
    public double? AggregateValue { get; set; }
}
