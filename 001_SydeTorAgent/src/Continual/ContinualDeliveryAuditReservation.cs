namespace SydeTor.Agent.Continual;

using System;

/// <summary>
/// Host-owned reservation created before a delivery-audit model call.
/// </summary>
public sealed record ContinualDeliveryAuditReservation(
    Guid AuditCallId,
    int Ordinal,
    bool IsRepair);
