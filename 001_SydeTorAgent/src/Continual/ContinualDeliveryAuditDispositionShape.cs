namespace SydeTor.Agent.Continual;

/// <summary>The host disposition a delivery-audit response carried, as observed structurally.</summary>
public enum ContinualDeliveryAuditDispositionShape
{
    Missing,
    Invalid,
    Completed,
    WaitingForInput,
}
