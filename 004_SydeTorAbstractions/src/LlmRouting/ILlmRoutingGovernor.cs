/*
 * Takes the same advisor context as ILlmRouteAdvisor but always returns an
 * LlmRoutingGovernorDecision, never a null recommendation.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Explicit configuration mediator for proposal-only model routing.
/// It must not execute LLM calls, install/pull/delete/update local models,
/// mutate providers/accounts, change catalog governance, or update spend.
/// </summary>
public interface ILlmRoutingGovernor
{
    Task<LlmRoutingGovernorDecision> GetRecommendationAsync(
        LlmRouteAdvisorContext context,
        CancellationToken cancellationToken = default);
}
