/*
 * Carries the outcome of processing one objective: its disposition, optional status, execution and
 * reverification flags, and optional detail.
 */
using System;

namespace SydeTor.Agent.Continual;

/// <summary>Result of one bounded durable-agenda pass.</summary>
public sealed record ContinualObjectiveProcessResult(
    Guid ObjectiveId, ContinualObjectiveProcessDisposition Disposition,
    ContinualObjectiveStatus? Status, bool Executed, bool Reverified, string? Detail = null
)
{
    /// <summary>
    /// True for Processed, LeaseLost or Stopped; any other disposition yields false.
    /// </summary>
    public bool Claimed => Disposition
        is ContinualObjectiveProcessDisposition.Processed
            or ContinualObjectiveProcessDisposition.LeaseLost
            or ContinualObjectiveProcessDisposition.Stopped;
}
