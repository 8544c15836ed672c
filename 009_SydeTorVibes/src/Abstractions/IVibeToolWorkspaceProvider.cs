using SydeTor.Services.Abstractions;

namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Hands out the per-app tool workspace.
/// </summary>
public interface IVibeToolWorkspaceProvider
{
    /// <summary>Gets the app's tool workspace.</summary>
    IServiceFileWorkspace GetWorkspace(string appId);
}
