namespace Vibes.App.Services;

/// <summary>
/// The desktop apps the launcher may start. Callers list apps and launch one by its id; they never
/// pass a path.
/// </summary>
public interface IInstalledAppCatalog
{
    Task<IReadOnlyList<InstalledAppInfo>> ListAsync(CancellationToken ct = default);

    /// <summary>Starts the app with this id; throws when no listed app has it.</summary>
    Task LaunchAsync(string id, CancellationToken ct = default);
}
