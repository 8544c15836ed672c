namespace Vibes.App.Services;

/// <summary>
/// Used where native folder selection is unavailable (notably the Windows gateway
/// process): the tray settings window supplies an in-app directory browser instead.
/// </summary>
public sealed class NoOpFolderPickerService : IFolderPickerService
{
    /// <summary>
    /// Callers should check this before picking, because PickFolderAsync always completes with null
    /// here.
    /// </summary>
    public bool IsSupported => false;

    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default)
        => Task.FromResult<string?>(null);
}
