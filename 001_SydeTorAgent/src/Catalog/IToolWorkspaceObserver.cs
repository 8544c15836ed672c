namespace SydeTor.Agent.Catalog;

/// <summary>
/// Starts watching a workspace around one tool dispatch, so the engine can tell whether the tool
/// changed it.
/// </summary>
public interface IToolWorkspaceObserver
{
    /// <summary>Null when the workspace cannot be observed.</summary>
    Task<IToolWorkspaceObservation?> BeginAsync(string root, string toolId, ToolSideEffect sideEffect, CancellationToken ct);
}
