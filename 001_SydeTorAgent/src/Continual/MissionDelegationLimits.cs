/*
 * Caps on delegated child work: by default at most 16 children, 3 running concurrently, nested up
 * to depth 3.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Agent.Continual;

public sealed record MissionDelegationLimits
{
    public int MaximumChildren { get; init; } = 16;
    public int MaximumConcurrency { get; init; } = 3;
    public int MaximumDepth { get; init; } = 3;
}
