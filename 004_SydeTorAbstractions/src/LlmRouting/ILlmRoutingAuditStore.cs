/*
 * Writes go through AppendAsync, one entry per call, and reads through QueryAsync with an
 * LlmRoutingAuditQuery filter; this interface offers no way to update or remove an entry.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional append-only decision trail. Implementations are best-effort:
/// routing failure to audit must not suppress an otherwise valid result.
/// </summary>
public interface ILlmRoutingAuditStore
{
    Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default);

    Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(
        LlmRoutingAuditQuery query,
        CancellationToken ct = default);
}
