/*
 * Validates a provider in two steps that share one time budget. First it checks connectivity, then
 * it fetches the model catalog using whatever time the first step left over. Both calls go through
 * a discovery coordinator with persistence disabled and one configuration identity. Any failure
 * returns an unhealthy probe with an empty model list.
 */
using System.Diagnostics;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Services;

namespace SydeTor.Agent.Catalog;
public static class ModelScoutProviderProbeCoordinator
{
    // Connectivity validation and model discovery are one two-step operation: both
    // must complete within the total validation window.
    public static async Task<ModelScoutProviderProbe> ProbeAsync(
        LlmProviderSettings settings,
        ILlmProvider provider,
        TimeSpan callerTimeout,
        CancellationToken ct = default,
        bool forceRefresh = true,
        LlmProviderDiscoveryCoordinator? coordinator = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(provider);
        if (callerTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(callerTimeout));
        // When no coordinator is passed in, the shared instance is used.
        coordinator ??= LlmProviderDiscoveryCoordinator.Shared;
        // The identity is computed once and passed to both calls, so the two steps refer to the
        // same configuration.
        var configurationIdentity = LlmProviderDiscoveryCoordinator.CreateConfigurationIdentity(settings);
        // The timestamp is taken before the first call, so the elapsed time includes the
        // connectivity step.
        var started = Stopwatch.GetTimestamp();
        var connectivity = await coordinator.ProbeConnectivityAsync(
            provider,
            callerTimeout,
            ct,
            forceRefresh,
            disablePersistence: true,
            configurationIdentity).ConfigureAwait(false);
        if (!connectivity.Completed || !connectivity.IsHealthy)
        {
            // The connectivity result's Deferred flag is passed through to the caller.
            return new ModelScoutProviderProbe(false, connectivity.Message, [], connectivity.Deferred);
        }

        // For example, a 10s timeout with a 7s connectivity check leaves 3s for the catalog.
        var remainingBudget = callerTimeout - Stopwatch.GetElapsedTime(started);
        if (remainingBudget <= TimeSpan.Zero)
        {
            // An exhausted budget is reported as Deferred rather than as a plain failure.
            return new ModelScoutProviderProbe(
                false,
                "Provider validation timed out before its model inventory could be checked.",
                [],
                Deferred: true);
        }

        var catalog = await coordinator.GetModelCatalogAsync(
            provider,
            remainingBudget,
            ct,
            forceRefresh,
            disablePersistence: true,
            configurationIdentity).ConfigureAwait(false);
        if (!catalog.Completed)
        {
            // A provider that was reachable is still reported unhealthy if its catalog does not
            // complete.
            return new ModelScoutProviderProbe(false, catalog.Message, [], catalog.Deferred);
        }

        // IsHealthy is true here because the unhealthy cases returned earlier, and Deferred keeps
        // its default of false.
        return new ModelScoutProviderProbe(connectivity.IsHealthy, connectivity.Message, catalog.Models);
    }
}
public sealed record ModelScoutProviderProbe(
    bool IsHealthy,
    string Message,
    IReadOnlyList<string> Models,
    bool Deferred = false);
