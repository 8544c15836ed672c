namespace SydeTor.HarnessLearning;

/// <summary>What a trial showed: the verifier's score, whether every invariant held, and what it used.</summary>
public sealed record HarnessTrialObservation(double Score, bool InvariantsPassed)
{
    public long? Tokens { get; init; }
    public int ToolCalls { get; init; }
}
