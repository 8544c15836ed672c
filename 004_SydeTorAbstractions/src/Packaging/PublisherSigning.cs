/*
 * Creates P-256 ECDSA key pairs as PEM text, signs and verifies UTF-8 documents with SHA-256, and
 * produces lowercase hex SHA-256 digests. Hex digests are compared by checking every character
 * pair, so the loop does not stop at the first mismatch. A signature made by Sign is checked by
 * Verify with the matching public key and the identical document string.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Abstractions.Packaging;

/// <summary>
/// Utilities for maintaining the embedded updater trust registry.
/// </summary>
public static class PublisherSigning
{
    public static (string PrivateKeyPem, string PublicKeyPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    public static string Sign(string document, string privateKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);
        // The curve comes from the imported key, so any EC private key PEM is accepted, not only
        // P-256.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // SignData's default output is the fixed-length r and s concatenation. Verify uses the
        // same default, so the two round-trip.
        var sig = ecdsa.SignData(Encoding.UTF8.GetBytes(document), HashAlgorithmName.SHA256);
        return Convert.ToBase64String(sig);
    }

    public static bool Verify(string document, string signatureBase64, string publicKeyPem)
    {
        // Blank inputs return false instead of throwing.
        if (string.IsNullOrWhiteSpace(document)
            || string.IsNullOrWhiteSpace(signatureBase64)
            || string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            var sigBytes = Convert.FromBase64String(signatureBase64);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(document),
                sigBytes,
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    public static string Sha256Hex(string document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Gives 64 lowercase hex characters, matching the form HashesMatch compares.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(document))).ToLowerInvariant();
    }

    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Constant-time hex digest comparison for integrity checks.</summary>
    public static bool HashesMatch(string expectedHex, string actualHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex) || string.IsNullOrWhiteSpace(actualHex))
            return false;

        var a = expectedHex.Trim();
        var b = actualHex.Trim();
        // Length differences are rejected before the loop, so only equal-length digests are
        // compared character by character.
        if (a.Length != b.Length)
            return false;

        var diff = 0;
        // Characters are lowercased before XOR, so case differences are ignored, and any mismatch
        // leaves diff nonzero.
        for (var i = 0; i < a.Length; i++)
            diff |= char.ToLowerInvariant(a[i]) ^ char.ToLowerInvariant(b[i]);

        return diff == 0;
    }
}
