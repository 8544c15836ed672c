namespace SydeTor.LlmRouting.Models;

/// <summary>
/// One audited adaptive decision awaiting its gateway lease, held by the agent's adaptive context.
/// </summary>
public sealed record AdaptiveDecisionRecord;
