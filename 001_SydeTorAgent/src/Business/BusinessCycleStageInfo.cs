namespace SydeTor.Agent.Business;

/// <summary>One stage's plainest available wording: DisplayName is what a chip or list row
/// reads without any context of its own, ChipLabel what fits on the cycle bar's own chip
/// row.</summary>
public sealed record BusinessCycleStageInfo(
    BusinessCycleStage Stage,
    string DisplayName,
    string ChipLabel);
