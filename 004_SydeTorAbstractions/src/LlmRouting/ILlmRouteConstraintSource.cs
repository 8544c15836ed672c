/*
 * Takes the same context type as ILlmRouteAdvisor but yields LlmRouteConstraints, which routing
 * applies after all policy passes rather than as one of them.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Narrow source of route constraints that are independent of the active
/// policy pass. Routing consumers compose these facts after policy passes so
/// a voluntary policy recommendation cannot erase or broaden them.
/// </summary>
public interface ILlmRouteConstraintSource
{
    Task<LlmRouteConstraints> GetConstraintsAsync(
        LlmRouteAdvisorContext context,
        CancellationToken cancellationToken = default);
}
