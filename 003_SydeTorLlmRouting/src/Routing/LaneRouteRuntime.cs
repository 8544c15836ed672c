/*
 * The router's live view of the lane inventory. It wraps the host's inventory builder: every build
 * is kept as the current inventory, with the latency the router observed on each route laid over
 * it, and a route that failed three times in a row shown as cooling down. RankRoutes asks the lane selector for every candidate of a function's
 * lane against that inventory and the current model catalog, so replacement searches walk routes
 * in the lane's own order. Without a catalog or an inventory there is nothing to rank.
 */
using System.Collections.Concurrent;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Routing;

public sealed class LaneRouteRuntime(
    ILaneRouteSelector selector,
    ILaneInventorySnapshotBuilder? inventoryBuilder,
    IModelCatalogProvider? catalogProvider) : ILaneInventorySnapshotBuilder
{
    private readonly ConcurrentDictionary<(string Provider, string Model), RouteObservation> _observed = new(RouteKey.Comparer);
    private IReadOnlyList<LaneAvailableModel> _inventory = [];

    /// <summary>The last inventory built, with observed latency and failures.</summary>
    public IReadOnlyList<LaneAvailableModel> Inventory => _inventory.Select(Observe).ToList();

    public async Task<IReadOnlyList<LaneAvailableModel>> BuildAsync(CancellationToken ct = default)
    {
        if (inventoryBuilder is null) return [];
        _inventory = await inventoryBuilder.BuildAsync(ct).ConfigureAwait(false);
        return Inventory;
    }

    /// <summary>Every candidate of the function's lane, best first, that meets the options' needs.</summary>
    public IEnumerable<LaneRouteCandidate> RankRoutes(string functionType, LlmRouterOptions? options)
    {
        if (catalogProvider?.Current is not { } catalog) return [];
        var request = new LaneRouteSelectionRequest
        {
            Lane = FunctionLaneMap.Resolve(functionType, options?.TaskDemand),
            PrivacyClass = options?.PrivacyClass ?? LlmPrivacyClass.Unspecified,
            RequiresTools = options?.RequiresToolUse == true,
            RequiresVision = options?.RequiresVision == true,
            MinimumContextTokens = options?.MinimumContextTokens,
            MaxCandidates = int.MaxValue
        };
        var result = selector.Select(request, catalog, Inventory);
        return result.IsSuccess ? result.Candidates : [];
    }

    public void RecordSuccess(string provider, string model, TimeSpan elapsed, string functionType, int outputTokens)
        => _observed.AddOrUpdate((provider, model),
            _ => new RouteObservation(elapsed.TotalMilliseconds, 0),
            (_, previous) => previous with { LatencyMs = previous.LatencyMs * 0.7 + elapsed.TotalMilliseconds * 0.3, ConsecutiveFailures = 0 });

    public void RecordFailure(string provider, string model, TimeSpan elapsed, string error, string functionType, int outputTokens)
        => _observed.AddOrUpdate((provider, model),
            _ => new RouteObservation(null, 1),
            (_, previous) => previous with { ConsecutiveFailures = previous.ConsecutiveFailures + 1 });

    private LaneAvailableModel Observe(LaneAvailableModel member)
        => _observed.TryGetValue((member.Provider, member.Model), out var observed)
            ? member with
            {
                ObservedLatencyMs = observed.LatencyMs ?? member.ObservedLatencyMs,
                IsInCooldown = member.IsInCooldown || observed.ConsecutiveFailures >= 3
            }
            : member;

    private sealed record RouteObservation(double? LatencyMs, int ConsecutiveFailures);

    private static class RouteKey
    {
        public static readonly IEqualityComparer<(string Provider, string Model)> Comparer = new KeyComparer();

        private sealed class KeyComparer : IEqualityComparer<(string Provider, string Model)>
        {
            public bool Equals((string Provider, string Model) x, (string Provider, string Model) y)
                => string.Equals(x.Provider, y.Provider, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Model, y.Model, StringComparison.OrdinalIgnoreCase);

            public int GetHashCode((string Provider, string Model) obj)
                => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Provider), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Model));
        }
    }
}
