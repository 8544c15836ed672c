/*
 * Select is synchronous, so the caller gathers the catalog and the live inventory beforehand, for
 * example from IModelCatalogProvider and ILaneInventorySnapshotBuilder, and passes both in for one
 * request.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Selects the single best approved route for one explicit lane/function request.
///
/// Governance boundaries:
/// - candidates must be in the approved catalog;
/// - candidates must be present and usable in live inventory;
/// - normal commercial/non-frontier selection excludes frontier rung-2-only models;
/// - explicit frontier grants permit pinned/commanded rung 2, never automatic upgrades;
/// - manual, local, or web models are never auto-pulled or installed.
/// </summary>
public interface ILaneRouteSelector
{
    /// <summary>
    /// Both lists are read-only here; an empty inventory leaves no candidate that can meet the
    /// live-inventory rule.
    /// </summary>
    LaneRouteSelectionResult Select(
        LaneRouteSelectionRequest request,
        ModelCatalogDocument catalog,
        IReadOnlyList<LaneAvailableModel> inventory);
}
