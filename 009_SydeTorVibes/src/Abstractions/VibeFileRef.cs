namespace SydeTor.Vibes.Abstractions;

/// <summary>An opaque reference to a stored file, as a record's file field holds it, and the file's display name.</summary>
public sealed record VibeFileRef(string FileRef, string DisplayName);

/// <summary>A stored file's content, opened for download or preview; the content type may be unknown.</summary>
public sealed record VibeFileContent(string FileName, byte[] Bytes, string? ContentType);
