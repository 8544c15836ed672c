/*
 * Returns one boolean per call; ask before each autonomous sweep, because the answer follows the
 * current configuration.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Routing-only gate for autonomous Model Scout proposals. Implementations
/// must read current Llm configuration (without changing config mtime) and
/// return false when autonomous scout sweeps are disabled.
/// </summary>
public interface IModelScoutRoutingGate
{
    Task<bool> IsAutomaticSelectionEnabledAsync(
        CancellationToken cancellationToken = default);
}
