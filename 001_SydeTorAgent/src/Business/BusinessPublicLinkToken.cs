/*
 * Mints and checks signed public-link tokens of the form "bpl1.<keyId>.<base64url JSON
 * body>.<base64url HMAC-SHA256>". Mint validates the request and takes the tenant's signing key
 * from the injected provider. It stores a keyed digest of the recipient instead of the recipient,
 * and signs the body with the key id and purpose bound into the MAC input. Verify looks the key up
 * again by the id in the token and checks the MAC in fixed time before parsing the body, then
 * checks purpose, field presence and the time window. IsRecipient recomputes the recipient digest
 * from the claims Verify returned, and every key buffer taken from the provider is zeroed in a
 * finally block after use.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace SydeTor.Agent.Business;

public sealed partial class BusinessPublicLinkToken(IBusinessPublicLinkKeyProvider keys)
{
    public const string Version = "bpl1";
    public const int MaximumTokenLength = 2048;
    private const string Domain = "business-public-link-v1:";
    private const string RecipientDomain = "business-public-link-recipient-v1:";
    /// <summary>
    /// Applies to the span from issue to expiry in both Mint and Verify; exactly 90 days passes,
    /// while 90 days plus one second fails.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(90);
    /// <summary>
    /// A null naming policy leaves names as declared; the short JSON keys come from the
    /// JsonPropertyName attributes on Body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    public string Mint(BusinessPublicLinkRequest request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        var tenant = Bounded(request.TenantId, nameof(request.TenantId));
        var subject = Bounded(request.SubjectId, nameof(request.SubjectId));
        if (!IsPurpose(request.Purpose)) throw new ArgumentException("Purpose must be 1-64 lowercase letters, digits or hyphens.", nameof(request));
        if (request.PayloadHash is null || !PayloadHashPattern().IsMatch(request.PayloadHash)) throw new ArgumentException("Payload hash must be a hex SHA-256 digest.", nameof(request));
        if (!IsNormalizedRecipient(request.Recipient)) throw new ArgumentException("Recipient must be an already normalized email or E.164 phone.", nameof(request));
        // Both times are cut to whole Unix seconds before comparing, so an issue time of
        // 10:00:00.750 becomes 10:00:00 and the checks agree with the integer seconds stored in
        // the body.
        var issued = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds());
        var expires = DateTimeOffset.FromUnixTimeSeconds(request.ExpiresUtc.ToUnixTimeSeconds());
        if (expires <= issued || expires - issued > MaximumLifetime) throw new ArgumentException($"Expiry must be in the future and within {MaximumLifetime.TotalDays:0} days.", nameof(request));
        // A provider that reports no key, or returns a null key, stops minting with
        // InvalidOperationException.
        if (!keys.TryGetSigningKey(tenant, out var keyId, out var key) || key is null) throw new InvalidOperationException("No public-link signing key is configured for this tenant.");
        try
        {
            // Checked inside the try so that a rejected key is still zeroed.
            if (key.Length < 32) throw new InvalidOperationException("Public-link signing keys must be at least 32 bytes.");
            if (!KeyIdPattern().IsMatch(keyId ?? "")) throw new InvalidOperationException("Public-link key ids must be 1-32 letters, digits, '_' or '-'.");
            // The hash is lowercased, so upper- and lowercase spellings of one digest produce the
            // same body; the recipient enters only as its keyed digest.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new Body(tenant, request.Purpose, subject, request.PayloadHash.ToLowerInvariant(),
                RecipientDigest(key, tenant, request.Recipient), issued.ToUnixTimeSeconds(), expires.ToUnixTimeSeconds()), Json);
            var mac = Mac(key, keyId!, request.Purpose, payload);
            // Base64url output contains no '.', so Verify can split the token back into exactly
            // four parts.
            return $"{Version}.{keyId}.{Base64Url.EncodeToString(payload)}.{Base64Url.EncodeToString(mac)}";
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public BusinessPublicLinkVerification Verify(string token, string expectedPurpose, DateTimeOffset now)
    {
        if (!IsPurpose(expectedPurpose)) throw new ArgumentException("Purpose must be 1-64 lowercase letters, digits or hyphens.", nameof(expectedPurpose));
        // Length is capped before any splitting or decoding, which bounds the work done on
        // oversized input.
        if (string.IsNullOrEmpty(token) || token.Length > MaximumTokenLength) return Fail(BusinessPublicLinkFailure.Malformed);
        var parts = token.Split('.');
        // Extra dots give more than four parts and are reported as Malformed, as are an unknown
        // version prefix and a key id outside KeyIdPattern.
        if (parts.Length != 4 || parts[0] != Version || !KeyIdPattern().IsMatch(parts[1])) return Fail(BusinessPublicLinkFailure.Malformed);
        byte[] payload, mac;
        try { payload = Base64Url.DecodeFromChars(parts[2]); mac = Base64Url.DecodeFromChars(parts[3]); }
        catch (FormatException) { return Fail(BusinessPublicLinkFailure.Malformed); }
        // 32 bytes is the HMAC-SHA256 output length, so a MAC of any other length cannot match.
        if (payload.Length == 0 || mac.Length != 32) return Fail(BusinessPublicLinkFailure.Malformed);
        var key = keys.GetVerificationKey(parts[1]);
        if (key is null) return Fail(BusinessPublicLinkFailure.UnknownKey);
        try
        {
            if (key.Length < 32) return Fail(BusinessPublicLinkFailure.UnknownKey);
            // The expected purpose goes into the recomputed MAC, so a token minted for another
            // purpose fails here as BadSignature before its body is parsed; the comparison takes
            // the same time whichever bytes differ.
            if (!CryptographicOperations.FixedTimeEquals(Mac(key, parts[1], expectedPurpose, payload), mac)) return Fail(BusinessPublicLinkFailure.BadSignature);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
        Body? body = null;
        // A JSON error leaves body null, which the next check reports as Malformed.
        try { body = JsonSerializer.Deserialize<Body>(payload, Json); } catch (JsonException) { }
        if (body is null || body.P != expectedPurpose || string.IsNullOrEmpty(body.T) || string.IsNullOrEmpty(body.S) || string.IsNullOrEmpty(body.H) || string.IsNullOrEmpty(body.R)) return Fail(BusinessPublicLinkFailure.Malformed);
        DateTimeOffset issued, expires;
        // FromUnixTimeSeconds throws for seconds outside DateTimeOffset's range; that is reported
        // as Malformed.
        try { issued = DateTimeOffset.FromUnixTimeSeconds(body.I); expires = DateTimeOffset.FromUnixTimeSeconds(body.E); }
        catch (ArgumentOutOfRangeException) { return Fail(BusinessPublicLinkFailure.Malformed); }
        if (expires <= issued || expires - issued > MaximumLifetime) return Fail(BusinessPublicLinkFailure.Malformed);
        // now is not truncated, so at 10:00:00.000 a token expiring at 10:00:00 is already
        // Expired.
        if (now >= expires) return Fail(BusinessPublicLinkFailure.Expired);
        return new BusinessPublicLinkVerification(true, BusinessPublicLinkFailure.None,
            new BusinessPublicLinkClaims(parts[1], body.T, body.P, body.S, body.H, body.R, issued, expires));
    }

    public bool IsRecipient(BusinessPublicLinkClaims claims, string? recipient)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // The leading '+' test looks past leading whitespace, but the untrimmed string goes to the
        // normalizer; a null recipient, or a null result from either normalizer, returns false.
        var normalized = recipient is null ? null : recipient.TrimStart().StartsWith('+')
            ? ClientIdentity.NormalizePhone(recipient) : ClientIdentity.NormalizeEmail(recipient);
        if (normalized is null) return false;
        var key = keys.GetVerificationKey(claims.KeyId);
        if (key is null) return false;
        try
        {
            if (key.Length < 32) return false;
            // Both digests are ASCII base64url text, so comparing their bytes in fixed time
            // compares the strings.
            var actual = Encoding.ASCII.GetBytes(RecipientDigest(key, claims.TenantId, normalized));
            var expected = Encoding.ASCII.GetBytes(claims.RecipientDigest);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static BusinessPublicLinkVerification Fail(BusinessPublicLinkFailure failure)
        => new(false, failure, null);
    /// <summary>
    /// Purpose cannot contain '.' and the key id cannot contain ':' or '.', so the prefix
    /// "business-public-link-v1:&lt;keyId&gt;:&lt;purpose&gt;." splits only one way before the
    /// payload bytes.
    /// </summary>
    private static byte[] Mac(byte[] key, string keyId, string purpose, byte[] payload)
        => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(Domain + keyId + ":" + purpose + ".").Concat(payload).ToArray());
    /// <summary>
    /// The tenant length prefix keeps tenant and recipient apart: tenant "a:b" with recipient "c"
    /// gives "3:a:b:c", while tenant "a" with recipient "b:c" gives "1:a:b:c".
    /// </summary>
    private static string RecipientDigest(byte[] key, string tenant, string recipient)
        => Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(RecipientDomain + tenant.Length + ":" + tenant + ":" + recipient)));
    private static bool IsPurpose(string? purpose) => purpose is not null && PurposePattern().IsMatch(purpose);
    private static bool IsNormalizedRecipient(string? recipient)
    {
        if (string.IsNullOrEmpty(recipient)) return false;
        // The recipient must already equal its own normalized form, so the digest stored at mint
        // matches the one IsRecipient computes from normalized input.
        return recipient.StartsWith('+')
            ? ClientIdentity.NormalizePhone(recipient) == recipient
            : recipient.Contains('@') && ClientIdentity.NormalizeEmail(recipient) == recipient;
    }
    private static string Bounded(string value, string name)
    {
        // Rejects blank values, values over 128 characters and values with leading or trailing
        // whitespace, such as "acme ".
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Length > 128)
            throw new ArgumentException(name + " must be 1-128 characters with no surrounding whitespace.", name);
        return value;
    }
    /// <summary>
    /// The first character is a lowercase letter or digit, followed by up to 63 more that may
    /// include hyphens, for 64 characters at most.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PurposePattern();
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_-]{1,32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex KeyIdPattern();
    /// <summary>
    /// Exactly 64 hex digits, the text length of a SHA-256 digest; Mint lowercases the accepted
    /// value.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9A-Fa-f]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PayloadHashPattern();
    /// <summary>
    /// Single-letter JSON keys hold tenant, purpose, subject, payload hash, recipient digest, and
    /// issue and expiry seconds.
    /// </summary>
    private sealed record Body([property: JsonPropertyName("t")] string T, [property: JsonPropertyName("p")] string P,
        [property: JsonPropertyName("s")] string S, [property: JsonPropertyName("h")] string H,
        [property: JsonPropertyName("r")] string R, [property: JsonPropertyName("i")] long I, [property: JsonPropertyName("e")] long E);
}
