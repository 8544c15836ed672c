namespace SydeTor.Agent.Continual;

/// <summary>Whether a retained delivery audit is closed, closed as rejected, or not provably closed.</summary>
public enum ContinualDeliveryAuditClosureKind
{
    Unknown,
    Closed,
    ClosedRejected,
}
