namespace SydeTor.Agent.Continual;

/// <summary>
/// Owner-issued run lifecycle transition independent of future objective state.
/// </summary>
public enum MissionControl
{
    /// <summary>
    /// Pause has value 0, so an unset MissionControl field reads as Pause.
    /// </summary>
    Pause,
    Resume,
    Cancel,
}
