/*
 * Offers three steps in rising cost: a synchronous process-level disable check, an async enabled
 * check, then RunCycleAsync for one bounded cycle.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// One enabled, bounded background maintenance condition.
/// Implementations discover opportunity/work from canonical configuration and
/// existing evidence; this interface deliberately exposes no workflow state.
/// </summary>
public interface IModelScoutMaintenancePass
{
    /// <summary>
    /// True when configuration disables this pass for the current process only.
    /// </summary>
    bool IsDisabledForProcess();

    /// <summary>
    /// Async, unlike IsDisabledForProcess, so it can consult more than process configuration.
    /// </summary>
    Task<bool> IsEnabledAsync(CancellationToken ct = default);
    Task RunCycleAsync(CancellationToken ct = default);
}
