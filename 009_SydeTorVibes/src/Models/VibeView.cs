/*
 * A named, ordered view of an entity with a display style and an optional query. Every query part
 * except Filter is nullable, so parts that are left out stay null.
 */
namespace SydeTor.Vibes.Models;

public sealed record VibeView
{
    public string Name { get; set; } = default!;
    public string? Icon { get; set; }
    /// <summary>One of: list, board, document, interactive, calendar, feed.</summary>
    public string Style { get; set; } = "list";
    public int Order { get; set; }
    public bool IsDefault { get; set; }
    public VibeViewQuery? Query { get; set; }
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
