namespace SydeTor.Vibes.Sharing;

/// <summary>A package waiting on the import page for review: its JSON, where it came from, and whether its publisher was verified.</summary>
public sealed record StagedVibeImport(string PackageJson, string Source, string SourceLabel, bool Verified = false, string? Publisher = null);

/// <summary>Hands a package from the page that found it (gallery catalog, pasted JSON) to the import page, which previews it before anything installs.</summary>
public sealed class VibeImportStagingService
{
    private StagedVibeImport? _staged;

    /// <summary>Replaces whatever was staged before.</summary>
    public void Stage(StagedVibeImport import) => _staged = import ?? throw new ArgumentNullException(nameof(import));

    /// <summary>The staged package, once: taking it clears the stage.</summary>
    public StagedVibeImport? Take() => Interlocked.Exchange(ref _staged, null);
}
