namespace SydeTor.LlmRouting.Models;

/// <summary>
/// Where one record of an adaptive decision stands. The engine applies a decision whose latest
/// records are all Applied; any other outcome on a record of the same decision settles it.
/// </summary>
public enum AdaptiveDecisionOutcome
{
    /// <summary>Proposed and not yet applied at a response boundary.</summary>
    Pending,

    /// <summary>Accepted by the coordinator, to be applied at the next response boundary.</summary>
    Applied,

    /// <summary>The engine did not apply it (RefuseProposalAsync).</summary>
    Refused,

    /// <summary>A response came back on the decided route (RecordBoundaryAsync).</summary>
    Completed,
}
