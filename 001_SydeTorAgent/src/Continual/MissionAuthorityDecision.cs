namespace SydeTor.Agent.Continual;

/// <summary>
/// Result of checking proposed work against an approved delegable boundary.
/// </summary>
public enum MissionAuthorityDecision
{
    /// <summary>
    /// The work is explicitly allowed. Existing runtime authorization is still required.
    /// </summary>
    ExecuteWithinMission,

    /// <summary>
    /// The work is outside the approved boundary and must not execute.
    /// </summary>
    SkipOutsideMission,
}
