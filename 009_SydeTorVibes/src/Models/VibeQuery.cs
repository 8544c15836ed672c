namespace SydeTor.Vibes.Models;

/// <summary>
/// The query a caller hands the store: a free-text search, filters on fields, and the sort order.
/// </summary>
public sealed class VibeQuery
{
    /// <summary>Free text matched against the record's text fields; null means no search.</summary>
    public string? Search { get; set; }

    public List<VibeViewFilter> Filters { get; set; } = [];

    /// <summary>The primary sort field; null keeps the store's default order.</summary>
    public string? SortField { get; set; }

    public bool SortDescending { get; set; }

    /// <summary>Further sort keys, applied in order.</summary>
    public List<VibeSortKey> Sorts { get; set; } = [];

    /// <summary>Adds a sort key after the ones already present.</summary>
    public VibeQuery OrderBy(string field, bool descending = false)
    {
        Sorts.Add(new VibeSortKey { Field = field, Descending = descending });
        return this;
    }
}

/// <summary>One key of a sort chain.</summary>
public sealed class VibeSortKey
{
    public string Field { get; set; } = string.Empty;

    public bool Descending { get; set; }
}

/// <summary>
/// One condition on a field, used by saved views, queries and automation conditions. The value may
/// be a relative date such as <c>@today</c> (see <see cref="Internal.VibeRelativeDates"/>).
/// </summary>
public sealed class VibeViewFilter
{
    public string Field { get; set; } = string.Empty;

    public VibeFilterOp Op { get; set; }

    public string? Value { get; set; }
}
