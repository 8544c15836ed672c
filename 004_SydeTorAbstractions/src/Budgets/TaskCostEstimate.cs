namespace SydeTor.Abstractions.Budgets;

/// <summary>How far a cost figure can be trusted.</summary>
public enum CostConfidence
{
    Unknown,
    Uncertain,
    Estimated,
    Exact
}

/// <summary>Tokens and cost of one model call as far as they are known, with where the figure came from.</summary>
public sealed record TaskCostEstimate(
    int PromptTokens,
    int CompletionTokens,
    decimal? CostUsd,
    CostConfidence Confidence,
    string Source,
    Guid? ProfileId = null);
