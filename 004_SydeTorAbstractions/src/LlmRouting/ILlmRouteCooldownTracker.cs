/*
 * Extends ILlmProviderCooldownTracker with per-route state: a failure marks a provider and model
 * pair exhausted for a retry-after span, IsRouteAvailable reads that state, and once the span ends
 * a single recovery lease lets one caller probe the route before success clears it.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Route-scoped failure memory for pre-chat eligibility, automatic fallback,
/// route advice and explicit recovery. Dynamic Model Scout observations remain
/// in <see cref="IModelPerformanceTracker"/>. Provider-scoped cooldown methods
/// remain for tenant/quota and in-call retry compatibility.
/// </summary>
public interface ILlmRouteCooldownTracker : ILlmProviderCooldownTracker
{
    bool IsRouteAvailable(string providerName, string model);

    /// <summary>
    /// scope defaults to Route and category to null, so a plain call records a route-level cooldown
    /// with no failure category.
    /// </summary>
    Task MarkRouteExhaustedAsync(
        string providerName,
        string model,
        TimeSpan retryAfter,
        string reason,
        LlmFailureCategory? category = null,
        LlmCooldownScope scope = LlmCooldownScope.Route,
        CancellationToken ct = default);

    /// <summary>
    /// Atomically claim the sole recovery trial for an exhausted route
    /// whose cooldown has elapsed. Returns false while the route remains
    /// actively cold or while another caller owns the probe.
    /// </summary>
    bool TryAcquireRecoveryTrial(
        string providerName,
        string model,
        out ILlmCooldownRecoveryLease lease);

    void RecordRouteSuccess(string providerName, string model);

    IReadOnlyList<LlmRouteCooldownRecord> GetActiveRouteCooldowns();
}
