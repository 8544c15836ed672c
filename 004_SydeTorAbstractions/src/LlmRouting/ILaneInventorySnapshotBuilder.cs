/*
 * Builds a LaneAvailableModel list, the same shape ILaneRouteSelector.Select takes as its
 * inventory.
 */
namespace SydeTor.Abstractions.LlmRouting;

public interface ILaneInventorySnapshotBuilder
{
    Task<IReadOnlyList<LaneAvailableModel>> BuildAsync(
        CancellationToken ct = default);
}
