namespace SydeTor.Agent.Continual;

/// <summary>Where a continual objective's authority comes from.</summary>
public enum ContinualAuthorityKind
{
    UserRequest,
    DurableDelegation,
}
