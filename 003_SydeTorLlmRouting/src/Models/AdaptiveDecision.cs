namespace SydeTor.LlmRouting.Models;

/// <summary>What an adaptive decision proposes and why; records of one decision share this value.</summary>
public sealed record AdaptiveDecision(string DecisionId, AdaptiveAction Action, string Reason);
