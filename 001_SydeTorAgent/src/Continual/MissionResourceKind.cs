namespace SydeTor.Agent.Continual;

/// <summary>
/// Target category independent of file, HTTP or operating-system authority.
/// </summary>
public enum MissionResourceKind
{
    /// <summary>
    /// Values follow declaration order, 0 to 5. File is the default kind.
    /// </summary>
    File,
    Directory,
    Endpoint,
    Environment,
    Profile,
    WebOrigin,
}
