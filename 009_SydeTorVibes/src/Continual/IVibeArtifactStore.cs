using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Continual;

/// <summary>
/// Product file-artifact lifecycle operations deliberately kept out of the reusable
/// <c>SydeTor.Agent</c> Continual store contracts.
/// </summary>
public interface IVibeArtifactStore
{
    Task<VibeArtifact> SaveAsync(string partitionKey, VibeArtifact artifact, CancellationToken ct = default);

    Task<VibeArtifact?> GetAsync(string partitionKey, string id, CancellationToken ct = default);

    Task<IReadOnlyList<VibeArtifact>> ListAsync(string partitionKey, CancellationToken ct = default);

    Task<bool> DeleteAsync(string partitionKey, string id, CancellationToken ct = default);

    Task<bool> SetPinnedAsync(string partitionKey, string id, bool pinned, CancellationToken ct = default);
}
