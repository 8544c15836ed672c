/*
 * A lease from ILlmRouteCooldownTracker.TryAcquireRecoveryTrial names one provider and model
 * route; the holder makes the live call, then reports the outcome before disposing.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Exclusive probe credential returned when an exhausted route's cooldown
/// has elapsed. The owner may reclaim the route exactly once; the live model
/// call proves whether the route can return to service. Disposal without a
/// success or retryable failure conservatively reinstates the original
/// cooldown for its remaining duration.
/// </summary>
public interface ILlmCooldownRecoveryLease : IDisposable
{
    string ProviderName { get; }
    string Model { get; }

    /// <summary>
    /// Call this before Dispose, so that disposal does not put the route back on its old cooldown.
    /// </summary>
    void ReportSuccess();
    void ReportFailure(LlmFailureCategory? category, TimeSpan? retryAfter = null);
}
