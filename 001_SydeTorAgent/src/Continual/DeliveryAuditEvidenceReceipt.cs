namespace SydeTor.Agent.Continual;

/// <summary>Verifier-facing projection of one trusted execution receipt.</summary>
public sealed record DeliveryAuditEvidenceReceipt(
    string Reference,
    string Tool,
    string Status,
    string SideEffect,
    string Input,
    string Result);
