/*
 * Verifies PKCE S256 proofs by hashing the verifier with SHA-256, encoding it as unpadded
 * base64url and comparing it in constant time with the stored challenge. VerifyS256 runs both
 * shape checks first, so malformed input returns false before any hashing.
 */
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Abstractions.OAuth;

/// <summary>
/// PKCE (RFC 7636) S256 helpers. Challenges are url-safe-base64 of the
/// SHA-256 of the verifier, unpadded (RFC 7636 §4.2). The server challenges
/// with <see cref="ComputeS256Challenge"/>; public clients (the DeX native
/// harness, ADR 0024) compute the same value for their own verifier.
/// </summary>
public static class OAuthPkce
{
    /// <summary>RFC 7636 §4.1: 43–128 unreserved characters.</summary>
    public static bool IsValidVerifier(string? verifier) =>
        verifier is { Length: >= 43 and <= 128 } && verifier.All(IsUnreserved);

    /// <summary>Structural check only — the value is a SHA-256 digest.</summary>
    public static bool IsValidS256Challenge(string? challenge) =>
        challenge is { Length: 43 } && challenge.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>base64url(SHA256(ascii(verifier))), unpadded.</summary>
    public static string ComputeS256Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Constant-time check that <paramref name="verifier"/> matches the
    /// stored S256 <paramref name="challenge"/>.
    /// </summary>
    public static bool VerifyS256(string verifier, string challenge)
    {
        if (!IsValidVerifier(verifier) || !IsValidS256Challenge(challenge))
        {
            return false;
        }

        // SHA-256 gives 32 bytes, which base64 writes as 44 characters ending in one '='. Trimming
        // leaves 43, the length IsValidS256Challenge demands, so both byte arrays are always the
        // same length.
        var computed = Encoding.ASCII.GetBytes(ComputeS256Challenge(verifier));
        var expected = Encoding.ASCII.GetBytes(challenge);
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }

    /// <summary>
    /// Padding is trimmed before the alphabet swap. For example, bytes FB FF encode as '+/8=' and
    /// come out as '-_8'.
    /// </summary>
    internal static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static bool IsUnreserved(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~';
}
