namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Stateless pairwise judge for A/B champion vs challenger samples.
///
/// The judge sees both outputs side-by-side; the implementation is
/// responsible for blinding the order (champion vs challenger)
/// before sending to the judge model so positional bias doesn't
/// systematically favor one arm. Returns true when the challenger
/// won; false when the champion is retained.
/// </summary>
public interface ILlmAbTestJudge
{
    /// <summary>
    /// Judge a (champion, challenger) pair for one traffic sample.
    /// Order is blinded inside the implementation so position bias
    /// can't favor either side consistently. The return value is mapped
    /// back so "true" always means "challenger won" regardless of which
    /// position it ended up in.
    ///
    /// <paramref name="judgeStrategyOverride"/> overrides the
    /// per-test strategy for this single judgment.
    /// </summary>
    Task<bool> JudgeAsync(
        Guid testId,
        AbTestChampionSample sample,
        string challengerProvider,
        string challengerModel,
        string? judgeStrategyOverride,
        CancellationToken ct = default);
}
