using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using SydeTor.Abstractions.Packaging;

namespace SydeTor.Skills.Packaging;

/// <summary>
/// Computes a Skill package digest and signs/verifies it. The digest is deterministic:
/// every payload file (SIGNATURE.json excluded) is hashed by content, entries are
/// sorted by ordinal relative path, and the set is serialized without whitespace so
/// the exact same bytes are signed and verified regardless of OS or traversal order.
/// </summary>
public static class SkillPackageSigning
{
    /// <summary>
    /// Matched by file name alone, ignoring case, in any subfolder. SIGNATURE.json must stay
    /// excluded because it holds the signature over the digest itself.
    /// </summary>
    private static readonly string[] ExcludedFileNames = new[]
    {
        "SIGNATURE.json",
        ".DS_Store",
        "Thumbs.db",
    };

    /// <summary>
    /// These options fix the exact text that is signed; changing them changes the canonical bytes
    /// and invalidates existing signatures.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJson = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static (string PrivateKeyPem, string PublicKeyPem) GenerateKeyPair()
        => PublisherSigning.GenerateKeyPair();

    public static SkillPackageDigest ComputeDigest(string packageDirectory, string skillName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        var root = Path.GetFullPath(packageDirectory);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"Skill package directory not found: {root}");

        var files = new List<SkillPackageFileDigest>();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(file);
            // Files marked as reparse points, such as symbolic links, are skipped, so their
            // targets never enter the digest.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                continue;
            if (ExcludedFileNames.Contains(info.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            // Normalized to forward slashes so the same package yields identical paths on Windows
            // and Unix.
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            files.Add(new SkillPackageFileDigest(relative, HashFile(file)));
        }

        // Ordinal comparison keeps the order independent of culture and of the order the file
        // system returns entries.
        files.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));

        return new SkillPackageDigest
        {
            Name = skillName,
            Files = files
        };
    }

    /// <summary>Serializes a digest to its canonical form (the exact text that is signed).</summary>
    public static string Canonicalize(SkillPackageDigest digest)
    {
        ArgumentNullException.ThrowIfNull(digest);
        return JsonSerializer.Serialize(digest, CanonicalJson);
    }

    /// <summary>Computes the digest and returns its Base64 signature.</summary>
    public static string Sign(string packageDirectory, string skillName, string privateKeyPem)
    {
        var digest = ComputeDigest(packageDirectory, skillName);
        var json = Canonicalize(digest);
        return PublisherSigning.Sign(json, privateKeyPem);
    }

    /// <summary>Recomputes the digest and verifies it against the signature and the publisher's public key.</summary>
    public static bool Verify(string packageDirectory, string skillName, string signatureBase64, string publisherPublicKeyPem)
    {
        // Empty or whitespace inputs are treated as unverified rather than thrown as errors.
        if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publisherPublicKeyPem))
            return false;

        try
        {
            var digest = ComputeDigest(packageDirectory, skillName);
            return PublisherSigning.Verify(Canonicalize(digest), signatureBase64, publisherPublicKeyPem);
        }
        catch
        {
            // Any failure, such as a missing directory, unreadable file, malformed Base64 or bad
            // key, reports false.
            return false;
        }
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces a 64-character lowercase hex string per file.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>SHA-256 of a UTF-8 string, lowercase hex.</summary>
    public static string Sha256Hex(string content)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
}
