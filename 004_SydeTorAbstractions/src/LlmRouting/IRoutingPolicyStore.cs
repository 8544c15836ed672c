/*
 * Offers two write styles: SetAsync replaces the policy outright, while TrySetAsync compares
 * against a snapshot from GetSnapshotAsync and reports a RoutingPolicyConditionalWriteResult,
 * whose status enum lists Applied and Conflict.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Durable host-owned normalized storage for routing guidance/policy.
/// Callers must inject this narrow store explicitly.
/// </summary>
public interface IRoutingPolicyStore
{
    Task<RoutingPolicy> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// Unconditional: a concurrent writer's change is overwritten without a conflict check; use
    /// TrySetAsync where that matters.
    /// </summary>
    Task SetAsync(RoutingPolicy policy, CancellationToken ct = default);

    /// <summary>Coherent revisioned read; initialized value may be empty.</summary>
    Task<RoutingPolicySnapshot> GetSnapshotAsync(CancellationToken ct = default);

    /// <summary>
    /// Atomically replace the policy only when the revision and policy value
    /// still match the expected snapshot. A matching mutation revision is treated
    /// as an exact retry even after another writer has changed the value.
    /// </summary>
    Task<RoutingPolicyConditionalWriteResult> TrySetAsync(
        RoutingPolicy policy,
        RoutingPolicySnapshot expected,
        string mutationRevision,
        CancellationToken ct = default);
}
