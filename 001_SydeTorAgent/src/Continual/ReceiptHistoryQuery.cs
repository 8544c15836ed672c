
namespace SydeTor.Agent.Continual;

/// <summary>
/// Exact-name, sequence-bounded request for the append-only source of
/// agency. A snapshot sequence cannot expose receipts recorded later.
/// </summary>
public sealed record ReceiptHistoryQuery(
    string? Tool = null,
    int Skip = 0,
    int Take = 20,
    long? ThroughSequence = null);
