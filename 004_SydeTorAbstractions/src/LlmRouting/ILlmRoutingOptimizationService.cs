/*
 * Runs one optimization per request and returns an LlmRoutingOptimizationResult; live routing
 * stays as it is until the host applies a setting from that proposal.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Explicit, host-coordinated configuration-optimization facade.
/// Implementations may gather read-model evidence but MUST NOT execute models,
/// pull/delete/update local runtimes, or mutate provider/account lifecycle.
/// The result is a proposal; the host decides whether to apply any setting.
/// </summary>
public interface ILlmRoutingOptimizationService
{
    Task<LlmRoutingOptimizationResult> OptimizeAsync(
        LlmRoutingOptimizationRequest request,
        CancellationToken cancellationToken = default);
}
