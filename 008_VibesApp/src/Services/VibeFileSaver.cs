using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace Vibes.App.Services;

/// <summary>
/// Saves a vibe's JSON as a shareable <c>.vibe</c> file. On desktop the user picks a
/// folder, so the file passes straight into any messaging or file-sharing app. On
/// platforms without folder picking it falls back to the system share sheet.
/// </summary>
public sealed class VibeFileSaver
{
    private readonly IFolderPickerService _folderPicker;

    public VibeFileSaver(IFolderPickerService folderPicker)
    {
        _folderPicker = folderPicker;
    }

    public async Task<SaveResult> SaveAsync(string json, string baseName, CancellationToken ct = default)
    {
        // Never returns empty, so the file name always has a base before ".vibe".
        var safeBase = SanitizeFileBase(baseName);

        if (!_folderPicker.IsSupported)
        {
            // Mobile platforms: hand the file to the system share sheet so it can be
            // sent over whatever the device already has (WhatsApp, email, AirDrop, …).
            return await ShareAsync(json, safeBase, ct);
        }

        var request = new FolderPickerRequest("Where should the .vibe file go?", null);
        var folder = await _folderPicker.PickFolderAsync(request, ct);
        // Null, empty or whitespace from the picker counts as a cancel and yields Ok with a null
        // message.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new SaveResult(true, null); // user cancelled picking — not an error
        }

        var fileName = safeBase + ".vibe";
        var path = Path.Combine(folder, fileName);

        // Don't silently overwrite: if the file already exists, suffix the name.
        var n = 2;
        // Tries "name (2).vibe", "name (3).vibe" and so on until a free name is found.
        while (File.Exists(path))
        {
            fileName = $"{safeBase} ({n}).vibe";
            path = Path.Combine(folder, fileName);
            n++;
        }

        await File.WriteAllTextAsync(path, json, ct);
        return new SaveResult(true, $"Saved {fileName}. Send it to anyone — they can install it from the Install page.");
    }

    // Replace path separators and anything that isn't valid in a file name, then
    // trim leading/trailing dashes, dots and spaces.
    private static string SanitizeFileBase(string baseName)
    {
        var name = (baseName ?? string.Empty).Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c =>
            invalid.Contains(c) || c == '/' || c == '\\' ? '-' : c)
            .ToArray()).Trim('-', '.', ' ');
        // Falls back to "vibe" when nothing usable is left, for example when the input is all
        // dots.
        return string.IsNullOrEmpty(safe) ? "vibe" : safe;
    }

    private static async Task<SaveResult> ShareAsync(string json, string safeBase, CancellationToken ct)
    {
        // The platform share APIs want a real file, so write one to the cache first.
        var path = Path.Combine(FileSystem.CacheDirectory, safeBase + ".vibe");
        // The cache copy keeps the same name each time, so sharing the same base again replaces
        // the earlier copy.
        await File.WriteAllTextAsync(path, json, ct);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = "Share " + safeBase + ".vibe",
            File = new ShareFile(path)
        });
        return new SaveResult(true, "Shared as a .vibe file.");
    }

    /// <summary>Outcome of a save/export — Ok with a user-facing message (null on user-cancel), or a failure.</summary>
    public sealed record SaveResult(bool Ok, string? Message);
}
