namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Stores uploaded binary content <em>separately</em> from record documents. A record's file field
/// holds the opaque <c>fileRef</c> this store returns; Vibes never inlines the bytes into JSON.
/// </summary>
public interface IVibeFileStore
{
    /// <summary>
    /// Saves a file and returns its reference. When a file with identical content hash already exists
    /// for the given app, the same reference is returned.
    /// </summary>
    Task<VibeFileRef> SaveAsync(string appId, string fileName, byte[] bytes, CancellationToken ct = default);

    /// <summary>Opens a saved file's content for download or preview.</summary>
    Task<VibeFileContent> OpenAsync(string fileRef, CancellationToken ct = default);

    /// <summary>Returns the stored filename for display, or the raw <paramref name="fileRef"/> when unknown.</summary>
    string GetDisplayName(string fileRef);
}
