/*
 * GetStatusAsync reads state; the other six calls are commands, each taking a
 * ModelScoutHostControlContext for the host's admission decision and returning a
 * ModelScoutHostControlResult.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Supplied by the host operator-command owner. Model Scout supplies typed
/// requests only; the host decides on admission.
/// </summary>
public interface IModelScoutHostControl
{
    /// <summary>
    /// Takes no context, so status can be read without an admission decision.
    /// </summary>
    Task<ModelScoutHostControlStatus> GetStatusAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// true asks for automatic management to be switched on and false for it to be switched off;
    /// the host still decides whether to admit the request.
    /// </summary>
    Task<ModelScoutHostControlResult> SetAutomaticManagementAsync(
        bool enabled,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default);

    Task<ModelScoutHostControlResult> OptimizeAsync(
        ModelScoutHostOptimizeRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default);

    Task<ModelScoutHostControlResult> BenchmarkAsync(
        ModelScoutHostBenchmarkRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default);

    Task<ModelScoutHostControlResult> RecoverAsync(
        ModelScoutHostRecoveryRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pinning names the provider and model explicitly, while UnpinCurrentProfileAsync takes
    /// neither because it clears whatever is pinned.
    /// </summary>
    Task<ModelScoutHostControlResult> PinCurrentProfileAsync(
        string provider,
        string model,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default);

    Task<ModelScoutHostControlResult> UnpinCurrentProfileAsync(
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default);
}
