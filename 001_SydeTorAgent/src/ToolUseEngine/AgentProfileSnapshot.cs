/*
 * Immutable per-agent settings for a turn: identity, prompt and tool list are required, while
 * route choices and turn limits fall back to the defaults below when unset.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

public sealed record AgentProfileSnapshot
{
    /// <summary>
    /// Defaults to the string name of the AgentChat enum member, not its numeric value.
    /// </summary>
    public string RoutingFunctionType { get; init; } = nameof(LlmRoutingFunctionType.AgentChat);
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string SystemPrompt { get; init; }
    public required IReadOnlyList<string> EnabledToolIds { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public string? ReasoningEffort { get; init; }
    public int? MaxOutputTokens { get; init; }
    public LlmOverrideProvenance RouteProvenance { get; init; }
        = LlmOverrideProvenance.RuntimeDefaults;
    public int MaxIterations { get; init; } = 10;
    /// <summary>
    /// Timeout.InfiniteTimeSpan by default, meaning no wall-clock limit unless one is set.
    /// </summary>
    public TimeSpan HardTimeout { get; init; } = Timeout.InfiniteTimeSpan;
    public int MaxTranscriptMessages { get; init; } = 64;
    public int MaxToolResultBytes { get; init; } = 64 * 1024;
    public int MaxRequestBytes { get; init; } = 256 * 1024;
    public int MaxCumulativeTokens { get; init; } = 500_000;
}
