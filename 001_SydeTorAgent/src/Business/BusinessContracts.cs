/*
 * Issues and checks signed, expiring public-link tokens for a tenant, and derives tenant-scoped
 * client keys from an email or phone. Mint validates a request, serializes a compact JSON body,
 * signs it with HMAC-SHA256 under a tenant key from IBusinessPublicLinkKeyProvider, and joins
 * version, key id, body and signature with dots. Verify splits such a token, recomputes the MAC
 * with the key it names and the caller's expected purpose, and only then parses the body and
 * checks its times. IsRecipient tests an address against the keyed recipient digest in the claims.
 * ClientIdentity supplies the normalization both sides rely on.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Business;

/// <summary>
/// Claims returned by a successful Verify; RecipientDigest is the keyed digest, so the recipient
/// can only be tested with IsRecipient, not read back.
/// </summary>
public sealed record BusinessPublicLinkClaims(string KeyId, string TenantId, string Purpose,
    string SubjectId, string PayloadHash, string RecipientDigest, DateTimeOffset IssuedUtc, DateTimeOffset ExpiresUtc);
/// <summary>
/// Fail always builds this with Ok false and null Claims; Claims is set only when Ok is true and
/// Failure is None.
/// </summary>
public sealed record BusinessPublicLinkVerification(bool Ok, BusinessPublicLinkFailure Failure, BusinessPublicLinkClaims? Claims);

public sealed partial class BusinessPublicLinkToken
{
    public const string Version = "bpl1";
    /// <summary>
    /// Checked before the token is split or decoded, so oversized input is rejected as Malformed
    /// early.
    /// </summary>
    public const int MaximumTokenLength = 2048;
    /// <summary>
    /// Applied at both mint and verify, so a body whose expiry is more than 90 days after its issue
    /// time is refused even with a valid signature.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(90);
    private const string Domain = "business-public-link-v1:";
    private const string RecipientDomain = "business-public-link-recipient-v1:";
    /// <summary>
    /// A null naming policy leaves names to the JsonPropertyName attributes on Body, giving the
    /// one-letter keys t, p, s, h, r, i, e.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
    private readonly IBusinessPublicLinkKeyProvider _keys;

    public BusinessPublicLinkToken(IBusinessPublicLinkKeyProvider keys)
    { _keys = keys ?? throw new ArgumentNullException(nameof(keys)); }

    /// <summary>
    /// Order matters: every input is validated before a key is fetched, and the key array is zeroed
    /// in the finally block even when a later check throws.
    /// </summary>
    public string Mint(BusinessPublicLinkRequest request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        var tenant = Bounded(request.TenantId, nameof(request.TenantId));
        var subject = Bounded(request.SubjectId, nameof(request.SubjectId));
        if (!IsPurpose(request.Purpose)) throw new ArgumentException("Purpose must be 1-64 lowercase letters, digits or hyphens.", nameof(request));
        if (request.PayloadHash is null || !PayloadHashPattern().IsMatch(request.PayloadHash))
            throw new ArgumentException("Payload hash must be a hex SHA-256 digest.", nameof(request));
        if (!IsNormalizedRecipient(request.Recipient))
            throw new ArgumentException("Recipient must be an already normalized email or E.164 phone.", nameof(request));
        // Both times are cut to whole seconds, matching what the body stores; for example now
        // 10:00:00.900 becomes 10:00:00, so the lifetime check sees the values a verifier will
        // decode.
        var issued = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds());
        var expires = DateTimeOffset.FromUnixTimeSeconds(request.ExpiresUtc.ToUnixTimeSeconds());
        if (expires <= issued || expires - issued > MaximumLifetime)
            throw new ArgumentException($"Expiry must be in the future and within {MaximumLifetime.TotalDays:0} days.", nameof(request));
        // A false return or a null key both mean no signing key for this tenant.
        if (!_keys.TryGetSigningKey(tenant, out var keyId, out var key) || key is null)
            throw new InvalidOperationException("No public-link signing key is configured for this tenant.");
        try
        {
            // The 32-byte floor matches the HMAC-SHA256 output size and is checked again on the
            // verify side, where a short key reports UnknownKey.
            if (key.Length < 32) throw new InvalidOperationException("Public-link signing keys must be at least 32 bytes.");
            if (!KeyIdPattern().IsMatch(keyId ?? "")) throw new InvalidOperationException("Public-link key ids must be 1-32 letters, digits, '_' or '-'.");
            // The payload hash is lower-cased so any-case hex input signs identically, and the
            // recipient is stored only as a keyed digest bound to the tenant.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new Body(tenant, request.Purpose, subject, request.PayloadHash.ToLowerInvariant(),
                RecipientDigest(key, tenant, request.Recipient), issued.ToUnixTimeSeconds(), expires.ToUnixTimeSeconds()), Json);
            var signature = Mac(key, keyId!, request.Purpose, payload);
            // The result has the shape version.keyId.payload.signature, with both binary parts in
            // unpadded Base64Url.
            return string.Concat(Version, ".", keyId, ".", System.Buffers.Text.Base64Url.EncodeToString(payload), ".", System.Buffers.Text.Base64Url.EncodeToString(signature));
        }
        finally { Array.Clear(key); }
    }

    /// <summary>
    /// Purpose is not read from the token: it is mixed into the MAC, so a token minted for another
    /// purpose fails as BadSignature before its body is parsed.
    /// </summary>
    public BusinessPublicLinkVerification Verify(string token, string expectedPurpose, DateTimeOffset now)
    {
        if (!IsPurpose(expectedPurpose)) throw new ArgumentException("Purpose must be 1-64 lowercase letters, digits or hyphens.", nameof(expectedPurpose));
        if (string.IsNullOrEmpty(token) || token.Length > MaximumTokenLength) return Fail(BusinessPublicLinkFailure.Malformed);
        var parts = token.Split('.');
        // Exactly four dot-separated parts are needed; a stray dot in any part changes the count
        // and the token is Malformed.
        if (parts.Length != 4 || parts[0] != Version || !KeyIdPattern().IsMatch(parts[1])) return Fail(BusinessPublicLinkFailure.Malformed);
        byte[] payload, signature;
        try { payload = System.Buffers.Text.Base64Url.DecodeFromChars(parts[2]); signature = System.Buffers.Text.Base64Url.DecodeFromChars(parts[3]); }
        catch (FormatException) { return Fail(BusinessPublicLinkFailure.Malformed); }
        // 32 bytes is the HMAC-SHA256 length, so any other signature size cannot match and is
        // rejected before a key lookup.
        if (payload.Length == 0 || signature.Length != 32) return Fail(BusinessPublicLinkFailure.Malformed);
        var key = _keys.GetVerificationKey(parts[1]);
        if (key is null) return Fail(BusinessPublicLinkFailure.UnknownKey);
        try
        {
            if (key.Length < 32) return Fail(BusinessPublicLinkFailure.UnknownKey);
            // FixedTimeEquals compares without stopping at the first differing byte; JSON is
            // deserialized only after this check passes.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Mac(key, parts[1], expectedPurpose, payload), signature))
                return Fail(BusinessPublicLinkFailure.BadSignature);
        }
        finally { Array.Clear(key); }
        Body? body;
        try { body = JsonSerializer.Deserialize<Body>(payload, Json); }
        catch (JsonException) { return Fail(BusinessPublicLinkFailure.Malformed); }
        // The body's purpose is compared again, and null or empty fields are Malformed, not
        // Expired or BadSignature.
        if (body is null || body.P != expectedPurpose || string.IsNullOrEmpty(body.T) || string.IsNullOrEmpty(body.S)
            || string.IsNullOrEmpty(body.H) || string.IsNullOrEmpty(body.R)) return Fail(BusinessPublicLinkFailure.Malformed);
        DateTimeOffset issued, expires;
        try
        {
            // FromUnixTimeSeconds throws for values outside the DateTimeOffset range, which is
            // mapped to Malformed.
            issued = DateTimeOffset.FromUnixTimeSeconds(body.I);
            expires = DateTimeOffset.FromUnixTimeSeconds(body.E);
        }
        catch (ArgumentOutOfRangeException) { return Fail(BusinessPublicLinkFailure.Malformed); }
        if (expires <= issued || expires - issued > MaximumLifetime) return Fail(BusinessPublicLinkFailure.Malformed);
        // Expiry is exclusive: at exactly the expiry second the token is already Expired. Issue
        // time is not compared with now.
        if (now >= expires) return Fail(BusinessPublicLinkFailure.Expired);
        return new BusinessPublicLinkVerification(true, BusinessPublicLinkFailure.None,
            new BusinessPublicLinkClaims(parts[1], body.T, body.P, body.S, body.H, body.R, issued, expires));
    }

    /// <summary>
    /// The address is normalized the same way Mint required, then its digest is recomputed with the
    /// key and tenant recorded in the claims; any missing or short key gives false.
    /// </summary>
    public bool IsRecipient(BusinessPublicLinkClaims claims, string? recipient)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // A leading '+' after trimming selects phone normalization, anything else email, so " +1
        // 555 0100" and "+15550100" compare equal.
        var normalized = recipient?.TrimStart().StartsWith('+') == true ? ClientIdentity.NormalizePhone(recipient) : ClientIdentity.NormalizeEmail(recipient);
        if (normalized is null) return false;
        var key = _keys.GetVerificationKey(claims.KeyId);
        if (key is null) return false;
        try
        {
            if (key.Length < 32) return false;
            var expected = Encoding.ASCII.GetBytes(RecipientDigest(key, claims.TenantId, normalized));
            var actual = Encoding.ASCII.GetBytes(claims.RecipientDigest);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        finally { Array.Clear(key); }
    }

    private static BusinessPublicLinkVerification Fail(BusinessPublicLinkFailure failure) => new(false, failure, null);

    /// <summary>
    /// The message is the ASCII prefix of domain, key id and purpose, then the raw payload bytes,
    /// so changing key id or purpose changes the MAC.
    /// </summary>
    private static byte[] Mac(byte[] key, string keyId, string purpose, byte[] payload)
    {
        var prefix = Encoding.UTF8.GetBytes(Domain + keyId + ":" + purpose + ".");
        var message = new byte[prefix.Length + payload.Length];
        prefix.CopyTo(message, 0); payload.CopyTo(message, prefix.Length);
        return System.Security.Cryptography.HMACSHA256.HashData(key, message);
    }

    /// <summary>
    /// The tenant is length-prefixed so tenant and recipient cannot shift across the colon; tenant
    /// "acme" gives "…4:acme:" before the recipient.
    /// </summary>
    private static string RecipientDigest(byte[] key, string tenant, string recipient) =>
        System.Buffers.Text.Base64Url.EncodeToString(System.Security.Cryptography.HMACSHA256.HashData(key,
            Encoding.UTF8.GetBytes(RecipientDomain + tenant.Length + ":" + tenant + ":" + recipient)));

    private static bool IsPurpose(string? purpose) => purpose is not null && PurposePattern().IsMatch(purpose);
    /// <summary>
    /// Accepts only values already in canonical form: "+15551234567" passes, "+1 555 123 4567" or
    /// an upper-case email does not, because normalizing them changes the string.
    /// </summary>
    private static bool IsNormalizedRecipient(string? recipient) => !string.IsNullOrEmpty(recipient)
        && (recipient.StartsWith('+') ? ClientIdentity.NormalizePhone(recipient) == recipient
            : recipient.Contains('@') && ClientIdentity.NormalizeEmail(recipient) == recipient);
    /// <summary>
    /// Rejects null, blank, over 128 characters, or any leading or trailing whitespace, and returns
    /// the value unchanged.
    /// </summary>
    private static string Bounded(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Length > 128)
            throw new ArgumentException(name + " must be 1-128 characters with no surrounding whitespace.", name);
        return value;
    }
    /// <summary>
    /// First character must be a lowercase letter or digit, then up to 63 more including hyphens,
    /// so 1 to 64 in total.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex PurposePattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{1,32}$", RegexOptions.CultureInvariant)] private static partial Regex KeyIdPattern();
    [GeneratedRegex("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant)] private static partial Regex PayloadHashPattern();

    private sealed record Body(
        [property: System.Text.Json.Serialization.JsonPropertyName("t")] string T,
        [property: System.Text.Json.Serialization.JsonPropertyName("p")] string P,
        [property: System.Text.Json.Serialization.JsonPropertyName("s")] string S,
        [property: System.Text.Json.Serialization.JsonPropertyName("h")] string H,
        [property: System.Text.Json.Serialization.JsonPropertyName("r")] string R,
        [property: System.Text.Json.Serialization.JsonPropertyName("i")] long I,
        [property: System.Text.Json.Serialization.JsonPropertyName("e")] long E);
}

public static class ClientIdentity
{
    /// <summary>
    /// Requires '+', a non-zero first digit and 7 to 15 digits in all.
    /// </summary>
    private static readonly Regex E164 = new("^\\+[1-9][0-9]{6,14}$", RegexOptions.CultureInvariant);

    /// <summary>Canonical address: trimmed and lower-cased with the invariant culture.</summary>
    public static string NormalizeAddress(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value.Trim().ToLowerInvariant();
    }

    public static string? NormalizeEmail(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : NormalizeAddress(value);

    public static string? NormalizePhone(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Safe to index because a non-blank trimmed string has at least one character.
        if (trimmed[0] != '+') return null;

        // Only punctuation needed for conventional numbers is accepted; all other
        // characters are rejected rather than ignored.
        if (trimmed[1..].Any(c => !char.IsAsciiDigit(c) && !char.IsWhiteSpace(c) && c is not '(' and not ')' and not '-'))
            return null;

        // Digits are kept and separators dropped: "+1 (555) 123-4567" becomes "+15551234567"; a
        // bare "+" becomes "+" and fails the E164 match.
        var normalized = "+" + new string(trimmed[1..].Where(char.IsAsciiDigit).ToArray());
        return E164.IsMatch(normalized) ? normalized : null;
    }

    /// <summary>
    /// The logical participant behind an email or phone, scoped to one tenant.
    /// </summary>
    public static string? Key(string? tenantScope, string? email, string? phone)
    {
        if (string.IsNullOrWhiteSpace(tenantScope))
            throw new ArgumentException("A tenant scope is required for a client identity.", nameof(tenantScope));
        var tenant = tenantScope.Trim();
        var e = NormalizeEmail(email);
        // Email wins when both are given; phone is used only if the email is blank, and null is
        // returned when neither normalizes.
        var (method, subject) = e is not null
            ? ("email", e)
            : NormalizePhone(phone) is { } normalizedPhone
                ? ("phone", normalizedPhone)
                : (null, null);
        if (method is null) return null;

        // Length-prefix the tenant before hashing it into the key.
        var canonical = $"client-identity-v1\n{tenant.Length}:{tenant}\n{method}\n{subject}";
        // The tenant is URI-escaped in the visible prefix, while the hash covers the trimmed
        // tenant, method and subject, so the same email in two tenants yields different keys.
        return $"client:v1:{Uri.EscapeDataString(tenant)}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant()}";
    }
}
