/*
 * Grants and reads text documents by content hash. CaptureAsync builds a grant entry for an
 * existing file. Its id is the first 24 hex characters of the SHA-256 of the file's full path, and
 * it carries the SHA-256 of the file's bytes. ReadAsync validates the whole scope, finds the entry
 * by id, and returns the text only if the file still hashes to the granted value. Both reject
 * linked paths, files over 524288 bytes, NUL bytes and invalid UTF-8.
 */
using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent;

namespace SydeTor.Agent.Runtime;

public sealed record DeclaredTextResourceScope(int SchemaVersion, Guid WorkspaceId, Guid CycleId,
    IReadOnlyList<DeclaredTextResource> Resources);

public sealed record DeclaredTextResourceContent(string Id, string Title, string Location, string Sha256, string Text);

/// <summary>Hash-verified reader for a goal-scoped document revision.</summary>
public static class DeclaredTextResourceReader
{
    public static void Validate(DeclaredTextResourceScope scope)
    {
        // Any broken rule gives the same generic exception: schema 1, non-empty workspace and
        // cycle ids, at most 200 resources with ordinally unique ids, fully qualified paths, 64
        // hex-digit hashes, and MaximumBytes from 1 to 524288.
        if (scope.SchemaVersion != 1 || scope.WorkspaceId == Guid.Empty ||
            scope.CycleId == Guid.Empty || scope.Resources == null || scope.Resources.Count > 200 ||
            scope.Resources.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != scope.Resources.Count ||
            scope.Resources.Any(r => string.IsNullOrWhiteSpace(r.Id) || r.Id.Length > 120 ||
                string.IsNullOrWhiteSpace(r.Title) || r.Title.Length > 1000 ||
                string.IsNullOrWhiteSpace(r.Path) || r.Path.Length > 4000 || !Path.IsPathFullyQualified(r.Path) ||
                r.Sha256 is not { Length: 64 } hash || hash.Any(static c => !Uri.IsHexDigit(c)) ||
                r.MaximumBytes is < 1 or > 524288L))
            throw new InvalidOperationException("The declared text-resource grant is invalid.");
    }

    public static async Task<DeclaredTextResourceContent> ReadAsync(
        DeclaredTextResourceScope scope, string resourceId, CancellationToken ct)
    {
        Validate(scope);
        // Validate has already made ids unique, so SingleOrDefault matches at most one entry; the
        // comparison is ordinal.
        var resource = scope.Resources.SingleOrDefault(r => r.Id == resourceId) ??
            throw new UnauthorizedAccessException("This resource id is not granted to the goal.");
        RejectLinks(resource.Path);
        var info = new FileInfo(resource.Path);
        if (!info.Exists || info.Length > resource.MaximumBytes)
            throw new IOException("The declared document is missing or too large.");
        var bytes = await File.ReadAllBytesAsync(resource.Path, ct);
        if (bytes.Length > resource.MaximumBytes || bytes.Contains((byte)0))
            throw new IOException("The declared resource is not a bounded UTF-8 document.");
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The computed hash is lowercase, but the comparison ignores case, so a grant holding
        // uppercase hex still matches.
        if (!string.Equals(sha, resource.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The declared document changed. The host must grant its current revision before reading it.");
        // The throwing decoder makes invalid UTF-8 fail with DecoderFallbackException instead of
        // yielding replacement characters.
        return new DeclaredTextResourceContent(resource.Id, resource.Title, resource.Path, sha,
            new UTF8Encoding(false, true).GetString(bytes));
    }

    public static async Task<DeclaredTextResource?> CaptureAsync(string title, string path, CancellationToken ct)
    {
        // Unusable files give null here rather than an exception, though RejectLinks can still
        // throw.
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return null;
        RejectLinks(path);
        var info = new FileInfo(path);
        if (info.Length > 524288L) return null;
        var bytes = await File.ReadAllBytesAsync(path, ct);
        if (bytes.Length > 524288 || bytes.Contains((byte)0)) return null;
        try { _ = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return null; }
        var identity = Path.GetFullPath(path);
        return new DeclaredTextResource(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant()[..24],
            title, identity, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            524288L);
    }

    private static void RejectLinks(string path)
    {
        // Walks from the file up through each parent directory to the root, where Parent becomes
        // null and the loop ends; only entries that exist are tested.
        FileSystemInfo? item = new FileInfo(Path.GetFullPath(path));
        while (item is not null)
        {
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("A declared document cannot traverse a linked path.");
            item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent;
        }
    }
}
