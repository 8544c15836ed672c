/*
 * BuildAsync only proposes; ApplyAsync persists a proposal and returns an int, so a caller can
 * review what the first produced before passing it to the second.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Transforms platform-owned function/model metadata into a reviewable routing
/// proposal.
/// </summary>
public interface IRoutingProfileBuilder
{
    Task<RoutingProfileProposal> BuildAsync(CancellationToken ct = default);

    /// <summary>Host-owned durable apply facade; implementations must preserve governance.</summary>
    Task<int> ApplyAsync(RoutingProfileProposal proposal, CancellationToken ct = default);
}
