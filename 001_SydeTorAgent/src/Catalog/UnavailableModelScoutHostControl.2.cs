/*
 * Stands in for host-specific Model Scout controls. GetStatusAsync returns a status with a false
 * first flag, the shared Message and two nulls. Every action method ignores its arguments and
 * cancellation token and returns the result built by Unavailable, with a false first flag, the
 * same Message and outcome Unavailable. Nothing is awaited or stored, so each call completes
 * synchronously and can be repeated freely.
 */
using SydeTor.Abstractions.LlmRouting;
#pragma warning restore SA1200

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Fallback host control used when the app has not connected its own Model Scout controls.
/// Every host-specific action reports itself as unavailable.
/// </summary>
internal sealed class UnavailableModelScoutHostControl : IModelScoutHostControl
{
    /// <summary>
    /// The message itself names the Model Scout features that still work, so callers can show it
    /// unchanged.
    /// </summary>
    internal const string Message = "This app has not connected its host-specific Model Scout controls. Status, recommendations, explanations, function pins, and policy controls remain available.";

    public Task<ModelScoutHostControlStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new ModelScoutHostControlStatus(false, Message, null, null));

    public Task<ModelScoutHostControlResult> SetAutomaticManagementAsync(
        bool enabled,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default)
        => Unavailable();

    public Task<ModelScoutHostControlResult> OptimizeAsync(
        ModelScoutHostOptimizeRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default)
        => Unavailable();

    public Task<ModelScoutHostControlResult> BenchmarkAsync(
        ModelScoutHostBenchmarkRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default)
        => Unavailable();

    public Task<ModelScoutHostControlResult> RecoverAsync(
        ModelScoutHostRecoveryRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default)
        => Unavailable();

    public Task<ModelScoutHostControlResult> PinCurrentProfileAsync(
        string provider,
        string model,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default)
        => Unavailable();

    public Task<ModelScoutHostControlResult> UnpinCurrentProfileAsync(
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default)
        => Unavailable();

    /// <summary>
    /// Each call builds a new result and completed task; the six nulls leave those result fields
    /// empty.
    /// </summary>
    private static Task<ModelScoutHostControlResult> Unavailable()
        => Task.FromResult(new ModelScoutHostControlResult(
            false,
            Message,
            null,
            null,
            null,
            null,
            null,
            null,
            ModelScoutHostControlOutcome.Unavailable));
}
