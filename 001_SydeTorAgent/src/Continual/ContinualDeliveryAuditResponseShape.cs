namespace SydeTor.Agent.Continual;

/// <summary>Redaction-preserving structural observations for one delivery-audit response.</summary>
public sealed record ContinualDeliveryAuditResponseShape(
    int SchemaVersion,
    ContinualDeliveryAuditVerdictShape Verdict,
    ContinualDeliveryAuditDispositionShape HostDisposition,
    bool EvidenceReferencesPresent,
    int EvidenceReferenceCount,
    bool ObservedReferencesPresent,
    int ObservedReferenceCount,
    bool ReferencesValid,
    bool RepairEligible)
{
    /// <summary>Whether a valid non-empty reason surface was present.</summary>
    public bool ReasonPresent { get; init; }
    /// <summary>Whether that reason surface passed redaction and length checks.</summary>
    public bool ReasonValid { get; init; }
    /// <summary>Whether the complete response contract was accepted.</summary>
    public bool Complete { get; init; }
}
