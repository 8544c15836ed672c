// Stand-in for the app's Windows folder picker (Platforms/Windows, not in the first commit), which shows the native
// Windows folder dialog. No native dialog can be shown here, so it acts as a dialog the user accepts at once: it
// picks the request's initial folder, or the user's documents folder when none is given. Compiled into Vibes.App
// (it implements the app's IFolderPickerService).
using Vibes.App.Services;

namespace Vibes.App.Platforms.Windows.Services;

public sealed class WindowsFolderPickerService : IFolderPickerService
{
    public bool IsSupported => true;

    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default)
    {
        var folder = string.IsNullOrWhiteSpace(request.InitialDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : request.InitialDirectory;
        return Task.FromResult<string?>(Directory.Exists(folder) ? folder : null);
    }
}
