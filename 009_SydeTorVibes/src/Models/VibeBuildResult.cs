namespace SydeTor.Vibes.Models;

/// <summary>
/// The outcome of creating, editing or importing an app: the saved app on success, a message for
/// the user, and a warning when the app was built but needs attention.
/// </summary>
public sealed class VibeBuildResult
{
    public bool Success { get; set; }

    public VibeAppDefinition? App { get; set; }

    public string? Message { get; set; }

    public string? Warning { get; set; }
}
