/*
 * Adds rank and identity to ILlmRouteAdvisor: Priority pairs with the LlmRoutePolicyPriorities
 * constants and PolicyKind with LlmRoutePolicyKind, so each pass has a sortable rank and a
 * category.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// A named ordered pass of advisory route-policy constraints. Implementations
/// purposefully compose the owning extension's priority, budget, runtime,
/// urgency, fallback, and function-quality policies; advisors remain purely
/// recommendation-only and cannot execute or mutate system state.
/// </summary>
public interface ILlmRoutePolicyAdvisor : ILlmRouteAdvisor
{
    int Priority { get; }
    LlmRoutePolicyKind PolicyKind { get; }
    string PolicyName { get; }
}
