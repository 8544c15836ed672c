namespace SydeTor.Agent.Continual;

/// <summary>
/// Whether a lane admits a capability. Unknown and Unavailable prove nothing; only Denied on every
/// lane proves the capability is gone.
/// </summary>
public enum CapabilityAdmissionState
{
    Unknown,
    Admitted,
    Unavailable,
    Denied,
}
