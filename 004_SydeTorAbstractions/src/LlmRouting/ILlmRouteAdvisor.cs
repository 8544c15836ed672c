/*
 * One async call turns a context snapshot into an optional recommendation; ILlmRoutePolicyAdvisor
 * extends this with priority, kind and name, and ILlmRouteConstraintSource and ILlmRoutingGovernor
 * take the same context type.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional pure model-routing policy.
///
/// Implementations can inspect a context snapshot and return a verifiable
/// recommendation, but they cannot mutate live routing, install/pull models,
/// execute calls, or bypass the owning function's deterministic fallback
/// chain. The caller always validates the recommendation against eligible
/// candidates and falls back safely when the policy is absent, stale, empty,
/// invalid, or disagrees with governance/availability.
///
/// Advisors are safe when they are replayable for the supplied context,
/// narrower than retry state, and default to abstention. Autonomous model
/// management, catalog/governance changes, installs/pulls, spend updates, and
/// provider/account changeover remain outside this interface.
/// </summary>
public interface ILlmRouteAdvisor
{
    /// <summary>
    /// Return null to abstain; giving the same answer for the same context keeps the advice
    /// replayable.
    /// </summary>
    Task<LlmRouteAdvisorRecommendation?> GetRecommendationAsync(
        LlmRouteAdvisorContext context,
        CancellationToken cancellationToken = default);
}
