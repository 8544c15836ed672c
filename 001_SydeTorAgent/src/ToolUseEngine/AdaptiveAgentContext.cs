using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Request-scoped source of truth shared by planner, gateway and tools.</summary>
public sealed class AdaptiveAgentContext
{
    /// <summary>Workspace budget reference; never a credential.</summary>
    public string? BudgetReference { get; init; }

    /// <summary>Session-state continuity for adaptive decisions and projections.</summary>
    public AdaptiveExecutionSnapshot? State { get; set; }

    /// <summary>Prior verified/failed tool evidence.</summary>
    public IReadOnlyList<AdaptiveReasoningObservation> InitialObservations { get; init; } =
        Array.Empty<AdaptiveReasoningObservation>();

    /// <summary>Tool IDs already used in the current operation history.</summary>
    public IReadOnlyList<string> PriorObservedToolIds { get; init; } = Array.Empty<string>();

    /// <summary>Audited same-lane retry awaiting exactly one gateway lease.</summary>
    public AdaptiveDecisionRecord? Pending { get; set; }

    /// <summary>Effort actually used for the accepted request.</summary>
    public string? EffectiveEffort { get; set; }

    /// <summary>The caller's effort before parent limits or defaults.</summary>
    public string? OriginalRequestEffort { get; set; }

    /// <summary>Personal/current user evidence prevents automatic climbing.</summary>
    public bool RequiresPersonalEvidence { get; set; }
}
