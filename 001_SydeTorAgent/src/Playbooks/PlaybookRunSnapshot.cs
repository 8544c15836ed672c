/*
 * Immutable snapshot of one playbook run: its manifest, entitlement with an optional note, step
 * counts and percent, per-step evaluations, the current step and required guidance text.
 */
namespace SydeTor.Agent.Playbooks;

public sealed record PlaybookRunSnapshot
{
    public required PlaybookManifest Manifest { get; init; }

    public required bool IsEntitled { get; init; }

    public string? EntitlementNote { get; init; }

    public required int CompletedSteps { get; init; }

    public required int TotalSteps { get; init; }

    public required int ProgressPercent { get; init; }

    public required bool IsFullyOperational { get; init; }

    public PlaybookStepEvaluation? CurrentStep { get; init; }

    /// <summary>
    /// Defaults to an empty list, so Steps is never null when omitted.
    /// </summary>
    public IReadOnlyList<PlaybookStepEvaluation> Steps { get; init; } = [];

    public required string AgentGuidance { get; init; }
}
