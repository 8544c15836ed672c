namespace SydeTor.Vibes.Models;

/// <summary>
/// Launcher entry for a vibe-app: what the launcher shows and whether it may start the app.
/// </summary>
public sealed class VibeAppLauncherSpec
{
    /// <summary>Title shown in the launcher.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Description shown in the launcher.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Whether the launcher may start the vibe-app.</summary>
    public bool AllowLaunch { get; set; }
}
