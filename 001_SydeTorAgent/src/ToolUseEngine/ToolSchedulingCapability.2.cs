using SydeTor.Abstractions.LlmRouting;
using System.Collections.Immutable;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Optional scheduler metadata for a tool executor. By default a tool is not
/// reentrant and has no resource keys, no dependencies, no timeout and no cost bound.
/// </summary>
public sealed record ToolSchedulingCapability{
    public bool Reentrant{get;init;}
    /// <summary>
    /// Defaults are empty arrays, not null, so the scheduler can enumerate keys and dependencies
    /// without null checks.
    /// </summary>
    public IReadOnlyList<string> ResourceKeys{get;init;}=Array.Empty<string>();
    public IReadOnlyList<string> DependsOnCallIds{get;init;}=Array.Empty<string>();
    public TimeSpan? Timeout{get;init;}
    public decimal? CostUpperBoundUsd{get;init;}
    public string? PriceVersion{get;init;}
}
