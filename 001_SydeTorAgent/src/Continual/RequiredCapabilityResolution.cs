namespace SydeTor.Agent.Continual;

/// <summary>
/// Exhaustion state of a current missing-capability challenge. The value is recoverable state,
/// not refusal to continue objective work.
/// </summary>
public enum RequiredCapabilityResolution
{
    /// <summary>
    /// None is 0, so an unset resolution field reads as None.
    /// </summary>
    None,
    Unavailable,
    StillPossible,
    ProvedDenied,
}
