namespace SydeTor.LlmRouting.Models;

/// <summary>
/// Session state of adaptive decisions, carried between turns by the agent's adaptive context.
/// </summary>
public sealed record AdaptiveExecutionSnapshot;
