namespace SydeTor.Agent.Continual;

/// <summary>
/// Provenance class of a fact used by an objective decision. It is not authorization.
/// </summary>
public enum MissionEvidenceKind
{
    /// <summary>
    /// Values are implicit, 0 to 4. Reordering members changes their numbers.
    /// </summary>
    ExecutionReceipt,
    Artifact,
    StateObservation,
    Source,
    PersonalState,
}
