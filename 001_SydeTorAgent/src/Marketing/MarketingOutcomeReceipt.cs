using System;
using System.Collections.Generic;

namespace SydeTor.Agent.Marketing;

/// <summary>Evidence-linked campaign outcome summary with recommendations. Accepted amounts are exact decimals keyed by currency.</summary>
public sealed record MarketingOutcomeReceipt(
    int TenantId,
    string ActorId,
    string? Campaign,
    DateTimeOffset RetrievedAt,
    int Cases,
    int Qualified,
    int ConfirmedSales,
    int ValueConfirmed,
    int SupportOpen,
    int Retained,
    IReadOnlyDictionary<string, decimal> AcceptedValueByCurrency,
    string[] Recommendations,
    string EvidenceReference);
