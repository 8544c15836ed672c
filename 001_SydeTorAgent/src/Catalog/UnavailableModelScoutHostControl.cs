/*
 * Implements Model Scout host control as an explicit refusal: the status call reports the controls
 * as unavailable, and each runtime action returns the same failed result without looking at its
 * arguments or cancellation token.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Explicit capability boundary for hosts that have not composed an app-specific Model
/// Scout host adapter. Status, policy, and function-pin adapters keep working
/// independently. Only runtime actions that need host-specific side effects are refused.
/// </summary>
internal sealed class UnavailableModelScoutHostControl : IModelScoutHostControl
{
    /// <summary>
    /// Shared by the status and the action results, so a caller shows the same explanation
    /// whichever call it made.
    /// </summary>
    internal const string Message =
        "This app has not connected its host-specific Model Scout controls. " +
        "Status, recommendations, explanations, function pins, and policy controls remain available.";

    /// <summary>
    /// Returns an already completed task; it does no work and ignores the token.
    /// </summary>
    public Task<ModelScoutHostControlStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new ModelScoutHostControlStatus(
            Available: false,
            Message: Message));

    public Task<ModelScoutHostControlResult> SetAutomaticManagementAsync(
        bool enabled,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<ModelScoutHostControlResult> OptimizeAsync(
        ModelScoutHostOptimizeRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<ModelScoutHostControlResult> BenchmarkAsync(
        ModelScoutHostBenchmarkRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<ModelScoutHostControlResult> RecoverAsync(
        ModelScoutHostRecoveryRequest request,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<ModelScoutHostControlResult> PinCurrentProfileAsync(
        string provider,
        string model,
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default) => Unavailable();

    public Task<ModelScoutHostControlResult> UnpinCurrentProfileAsync(
        ModelScoutHostControlContext context,
        CancellationToken cancellationToken = default) => Unavailable();

    /// <summary>
    /// Builds a new result on each call, setting Success to false and Outcome to Unavailable
    /// alongside the shared message.
    /// </summary>
    private static Task<ModelScoutHostControlResult> Unavailable() =>
        Task.FromResult(new ModelScoutHostControlResult(
            Success: false,
            Message: Message,
            Outcome: ModelScoutHostControlOutcome.Unavailable));
}
