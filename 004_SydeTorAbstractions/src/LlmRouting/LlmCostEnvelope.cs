/*
 * The token and spend ceiling a call runs under, carried on its call context. A ceiling of
 * int.MaxValue means the call has no token limit; ResolveCeiling folds the input and output limits
 * into the total, so a reader only looks at one figure.
 */
namespace SydeTor.Abstractions.LlmRouting;

public sealed record LlmCostEnvelope
{
    public int InputTokenCeiling { get; init; } = int.MaxValue;
    public int OutputTokenCeiling { get; init; } = int.MaxValue;
    public int TotalTokenCeiling { get; init; } = int.MaxValue;

    /// <summary>The most the call may cost, or null when spend is not capped.</summary>
    public decimal? MaximumCostUsd { get; init; }

    /// <summary>The envelope with its total ceiling no larger than the input and output ceilings together.</summary>
    public LlmCostEnvelope ResolveCeiling()
    {
        long parts = (long)InputTokenCeiling + OutputTokenCeiling;
        return this with { TotalTokenCeiling = (int)Math.Min(TotalTokenCeiling, Math.Min(parts, int.MaxValue)) };
    }
}
