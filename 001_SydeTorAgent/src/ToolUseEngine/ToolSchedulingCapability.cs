/*
 * Carries one tool call's scheduling contract: permission to overlap, resource locks, same-round
 * dependencies, and an optional timeout and cost bound. Reentrant defaults to false and both lists
 * default to empty, so an unset capability requests no locks, waits on nothing and may not overlap
 * itself.
 */
namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Scoped capability contract supplied by a tool. Concurrency, dependencies,
/// timeouts, and financial cost bounds are independent dimensions.
/// </summary>
public sealed record ToolSchedulingCapability {
    /// <summary>
    /// True only when this exact call may join another instance of this exact
    /// reentrant tool in flight at the same time. Interface-selected
    /// implementations authorize themselves; their base interface does not.
    /// </summary>
    public bool Reentrant { get; init; }

    /// <summary>
    /// Disjoint resource respectively write locks requested by this call. Keys
    /// are invariant host references, not caller-supplied file/profile strings.
    /// </summary>
    public IReadOnlyList<string> ResourceKeys { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Same-round call IDs that must finish before this call starts. A
    /// deadlock fails the round instead of guessing a completion order.
    /// </summary>
    public IReadOnlyList<string> DependsOnCallIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null when the call states no timeout of its own.
    /// </summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>
    /// Pre-execution upper bound. Empty for a service without trusted pricing.
    /// </summary>
    public decimal? CostUpperBoundUsd { get; init; }

    /// <summary>
    /// An optional label carried next to the cost bound; nothing in this record requires the two to
    /// be set together.
    /// </summary>
    public string? PriceVersion { get; init; }
}
