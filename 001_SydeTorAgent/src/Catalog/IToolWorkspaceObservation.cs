namespace SydeTor.Agent.Catalog;

/// <summary>
/// A workspace observation begun before a tool ran; disposing it ends the observation.
/// </summary>
public interface IToolWorkspaceObservation : IDisposable
{
    /// <summary>True when the workspace differs from its state when the observation began.</summary>
    Task<bool> HasChangedAsync(CancellationToken ct);
}
