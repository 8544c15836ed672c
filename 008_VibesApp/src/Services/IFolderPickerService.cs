namespace Vibes.App.Services;

/// <summary>
/// Lets the user choose a folder, where the platform can show a folder picker.
/// </summary>
public interface IFolderPickerService
{
    /// <summary>Whether this platform can pick folders; when false, PickFolderAsync gives null.</summary>
    bool IsSupported { get; }

    /// <summary>The chosen folder's path, or null when the user cancels.</summary>
    Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default);
}
