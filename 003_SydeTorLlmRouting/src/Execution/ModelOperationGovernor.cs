/*
 * Circuit breakers in front of model calls. ModelOperationGovernor keeps, per route, how many
 * calls failed in a row: the third failure opens the route's circuit for a minute, doubling with
 * each further failure up to fifteen minutes, and when two routes of one provider are open the
 * whole provider rests. A success closes the route again. ResilientProviderConfigurationRuntime
 * watches a provider's failures over ten minutes and rests the provider after five, except on
 * routes the user chose explicitly, which are never rested automatically.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Execution;

/// <summary>How much of the routing a failure holds back.</summary>
public enum RequestResilienceScope
{
    None,
    Route,
    Provider
}

/// <summary>The governor's answer: whether the call may run, and if not, what rests and until when.</summary>
public sealed record GovernorVerdict(bool Success, RequestResilienceScope ResilienceScope = RequestResilienceScope.None, DateTime? UntilUtc = null, string? Reason = null);

public static class ModelOperationGovernor
{
    private const int FailuresToOpen = 3;
    private static readonly TimeSpan FirstOpening = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LongestOpening = TimeSpan.FromMinutes(15);
    private static readonly ConcurrentDictionary<(string Provider, string Model), RouteCircuit> Circuits = new(RouteComparer.Instance);

    public static GovernorVerdict Evaluate(string provider, string model, LlmCallContext context, DateTime? approximateLeaseExpiryUtc = null)
    {
        var now = DateTime.UtcNow;
        if (approximateLeaseExpiryUtc is { } expiry && expiry <= now)
            return new GovernorVerdict(false, RequestResilienceScope.None, null, $"The admission of {provider}/{model} expired before the call; select the route again.");
        if (ProviderOpenUntil(provider, now) is { } providerUntil)
            return new GovernorVerdict(false, RequestResilienceScope.Provider, providerUntil, $"{provider} is resting after repeated failures until {providerUntil:u}.");
        if (Circuits.TryGetValue((provider, model), out var circuit) && circuit.OpenUntilUtc is { } until && until > now)
            return new GovernorVerdict(false, RequestResilienceScope.Route, until, $"{provider}/{model} is resting after {circuit.ConsecutiveFailures} failures in a row until {until:u}.");
        return new GovernorVerdict(true);
    }

    public static void RecordSuccess(string provider, string model, LlmCallContext context)
        => Circuits.TryRemove((provider, model), out _);

    /// <summary>Counts the failure and returns what it holds back now.</summary>
    public static (RequestResilienceScope scope, DateTime? until) RecordFailure(string provider, string model, LlmCallContext context)
    {
        var now = DateTime.UtcNow;
        var circuit = Circuits.AddOrUpdate((provider, model),
            _ => new RouteCircuit(1, null),
            (_, previous) =>
            {
                var failures = previous.ConsecutiveFailures + 1;
                if (failures < FailuresToOpen) return new RouteCircuit(failures, null);
                var opening = TimeSpan.FromTicks(Math.Min(LongestOpening.Ticks, FirstOpening.Ticks << Math.Min(failures - FailuresToOpen, 10)));
                return new RouteCircuit(failures, now + opening);
            });
        if (circuit.OpenUntilUtc is not { } until) return (RequestResilienceScope.None, null);
        return ProviderOpenUntil(provider, now) is { } providerUntil
            ? (RequestResilienceScope.Provider, providerUntil)
            : (RequestResilienceScope.Route, until);
    }

    /// <summary>When at least two routes of the provider are open, the provider rests until the earliest of them closes.</summary>
    private static DateTime? ProviderOpenUntil(string provider, DateTime now)
    {
        var open = Circuits
            .Where(item => string.Equals(item.Key.Provider, provider, StringComparison.OrdinalIgnoreCase) && item.Value.OpenUntilUtc > now)
            .Select(item => item.Value.OpenUntilUtc!.Value)
            .ToList();
        return open.Count >= 2 ? open.Min() : null;
    }

    private sealed record RouteCircuit(int ConsecutiveFailures, DateTime? OpenUntilUtc);

    private sealed class RouteComparer : IEqualityComparer<(string Provider, string Model)>
    {
        public static readonly RouteComparer Instance = new();

        public bool Equals((string Provider, string Model) x, (string Provider, string Model) y)
            => string.Equals(x.Provider, y.Provider, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Model, y.Model, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Provider, string Model) obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Provider), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Model));
    }
}

/// <summary>What one recorded provider failure holds back.</summary>
public readonly record struct ProviderFailureRecording(RequestResilienceScope Scope, DateTime? Until);

public sealed class ResilientProviderConfigurationRuntime
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private const int FailuresToRest = 5;
    private readonly ConcurrentDictionary<string, List<DateTime>> _failures = new(StringComparer.OrdinalIgnoreCase);

    public static ResilientProviderConfigurationRuntime Current { get; } = new();

    /// <summary>
    /// Counts a provider failure. Five failures within ten minutes rest the provider for five
    /// minutes, or one minute while the user is retrying interactively; a route the user chose
    /// explicitly is never rested.
    /// </summary>
    public ProviderFailureRecording RecordFailure(string provider, LlmOverrideProvenance? provenance, LlmCallContext context, bool interactiveSenseRetry)
    {
        if (provenance == LlmOverrideProvenance.User) return new(RequestResilienceScope.None, null);
        var now = DateTime.UtcNow;
        var failures = _failures.GetOrAdd(provider, _ => []);
        int recent;
        lock (failures)
        {
            failures.Add(now);
            failures.RemoveAll(at => now - at > Window);
            recent = failures.Count;
        }

        if (recent < FailuresToRest) return new(RequestResilienceScope.None, null);
        return new(RequestResilienceScope.Provider, now + (interactiveSenseRetry ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(5)));
    }
}
