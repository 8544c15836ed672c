namespace SydeTor.LlmRouting.ToolUse;

using System;
using SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Retry allowance for a tool-use HTTP proposal. The number caps the
/// provider attempts counted by <see cref="ToolUseHttpRetryBudget"/>;
/// the two time limits bound how much of the caller's lane may be spent
/// deliberately holding before the router walks to its next provider.
/// </summary>
public sealed record ToolUseHttpRetryPolicy(
    int MaxAttempts,
    TimeSpan TotalWaitBudget,
    TimeSpan MaxRetryAfter,
    bool IsFollowUpTurn)
{
    /// <summary>
    /// A single attempt with no waiting, so the caller fails closed
    /// without holding the lane.
    /// </summary>
    public static ToolUseHttpRetryPolicy SingleShot { get; } = new(
        MaxAttempts: 1,
        TotalWaitBudget: TimeSpan.Zero,
        MaxRetryAfter: TimeSpan.Zero,
        IsFollowUpTurn: false);

    // A cold turn gets two attempts within a short wait budget.
    public static ToolUseHttpRetryPolicy ColdTurn { get; } = new(
        MaxAttempts: 2,
        TotalWaitBudget: TimeSpan.FromSeconds(11),
        MaxRetryAfter: TimeSpan.FromSeconds(4),
        IsFollowUpTurn: false);

    // A follow-up turn carries more context, so it gets the full default allowance.
    public static ToolUseHttpRetryPolicy WarmFollowUp { get; } = new(
        MaxAttempts: 4,
        TotalWaitBudget: TimeSpan.FromSeconds(20),
        MaxRetryAfter: TimeSpan.FromSeconds(15),
        IsFollowUpTurn: true);
}
