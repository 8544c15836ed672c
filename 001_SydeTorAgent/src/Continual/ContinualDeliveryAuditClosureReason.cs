namespace SydeTor.Agent.Continual;

/// <summary>Why a retained delivery audit is closed or unknown. None means no reason applies.</summary>
public enum ContinualDeliveryAuditClosureReason
{
    None,
    MissingOrCorruptProof,
    InvalidReferences,
    IncompleteShape,
    SemanticRetry,
    NeedsUserHelp,
    UnknownPhysicalOutcome,
    BindingDrift,
}
