namespace SydeTor.Agent.Continual;

/// <summary>
/// Objective dependency class. Its value does not confer authority.
/// </summary>
public enum MissionDependencyKind
{
    /// <summary>
    /// Credential has implicit value 0, so it is the default dependency kind.
    /// </summary>
    Credential,
    OsInteraction,
    SoftwareRepair,
}
