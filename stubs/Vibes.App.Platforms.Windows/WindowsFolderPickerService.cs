// Stand-in for the app's Windows folder picker (Platforms/Windows, not in the first commit), which shows the native
// Windows folder dialog. No native dialog can be shown here, so it acts as a dialog the user accepts at once: it
// picks the request's initial folder, or the user's documents folder when none is given, and makes it if missing, as
// an accepted dialog gives a folder that exists. Compiled into Vibes.App (it implements the app's IFolderPickerService).
using Vibes.App.Services;

namespace Vibes.App.Platforms.Windows.Services;

public sealed class WindowsFolderPickerService : IFolderPickerService
{
    public bool IsSupported => true;

    public Task<string?> PickFolderAsync(FolderPickerRequest request, CancellationToken ct = default)
    {
        var folder = string.IsNullOrWhiteSpace(request.InitialDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify)
            : request.InitialDirectory;
        Directory.CreateDirectory(folder);
        return Task.FromResult<string?>(folder);
    }
}
