namespace SydeTor.Agent.Continual;

/// <summary>The verdict a delivery-audit response carried, as observed structurally.</summary>
public enum ContinualDeliveryAuditVerdictShape
{
    Invalid,
    Delivered,
    Retry,
    NeedsUserHelp,
}
