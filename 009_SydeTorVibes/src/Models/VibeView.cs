/*
 * A named, ordered view of an entity with a display style and an optional query. Every query part
 * except Filter is nullable, so parts that are left out stay null.
 */
namespace SydeTor.Vibes.Models;

public sealed record VibeView
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public VibeViewKind Kind { get; set; } = VibeViewKind.Table;
    public string Name { get; set; } = default!;
    public string? Icon { get; set; }
    /// <summary>One of: list, board, document, interactive, calendar, feed.</summary>
    public string Style { get; set; } = "list";
    public int Order { get; set; }
    public bool IsDefault { get; set; }
    public VibeViewQuery? Query { get; set; }
    /// <summary>Saved filters on the view; every one must match.</summary>
    public List<VibeViewFilter> Filters { get; set; } = [];
    /// <summary>Primary sort of the view; null keeps the store's default order.</summary>
    public string? SortField { get; set; }
    public bool SortDescending { get; set; }
    /// <summary>Full sort chain; views saved before it existed use <see cref="SortField"/> alone.</summary>
    public List<VibeSortKey> Sorts { get; set; } = [];
    /// <summary>Field whose values make the columns of a board or the groups of a report.</summary>
    public string? GroupByField { get; set; }

    /// <summary>Adds this view's saved filters to <paramref name="query"/>.</summary>
    public void ApplyFilters(VibeQuery query) => query.Filters.AddRange(Filters);
}

public sealed record VibeViewQuery
{
    public IReadOnlyList<IReadOnlyList<string?>> Filter { get; set; } = [];
    public IReadOnlyList<string>? Sort { get; set; }
    public IReadOnlyList<string>? TopN { get; set; }
    public IReadOnlyList<string>? Aggregate { get; set; }
    public string? DateSieve { get; set; }
    public string? BucketUnit { get; set; }
    public string? Group { get; set; }
    public string? AssignTo { get; set; }
    /// <summary>
    /// These are nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? Expand { get; set; }
    public bool? Distinct { get; set; }
}
