using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Business;

/// <summary>
/// Shared domain policy for an inquiry's starting facts: the submitted-text source identity,
/// delivery-reference normalization, and the tenant-scoped intake idempotency key.
/// </summary>
public static class BusinessInquiryCapturePolicy
{
    public const string SubmittedTextSourcePrefix = "inquiry:";

    /// <summary>Compact delivery-reference form: message id + service id.</summary>
    public const string MessageReferencePrefix =
        "lanverel://message/";

    /// <summary>Namespace for the intake idempotency key.</summary>
    public const string IntakeKeyPrefix = "inquiry-capture:v1:";

    /// <summary>Longest accepted delivery identity.</summary>
    public const int MaximumReferenceLength = 2000;

    /// <summary>True when the fact's source identity is an inquiry's submitted text.</summary>
    public static bool IsSubmittedText(BusinessEvidenceFact fact) =>
        fact.SourceIdentity.StartsWith(SubmittedTextSourcePrefix, StringComparison.Ordinal);

    public static string SubmittedTextSourceIdentity(Guid inquiryId) =>
        SubmittedTextSourcePrefix + inquiryId.ToString();

    /// <summary>
    /// Trims and validates the delivery identity. Blank, overlong, or control-character values
    /// yield <see langword="null"/>; compact message references are canonicalized.
    /// </summary>
    public static string? NormalizeReference(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var reference = value.Trim();
        if (reference.Length > MaximumReferenceLength || reference.Any(char.IsControl))
            return null;

        // Canonical compact form only.
        if (reference.StartsWith(MessageReferencePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var segments = reference[MessageReferencePrefix.Length..].Split('/');
            if (segments.Length != 2 ||
                !Guid.TryParse(segments[0], out var messageId) ||
                !Guid.TryParse(segments[1], out var serviceId) ||
                messageId == Guid.Empty || serviceId == Guid.Empty)
                return null;

            return $"{MessageReferencePrefix}{messageId:D}/{serviceId:D}";
        }

        return reference;
    }

    /// <summary>
    /// The intake uniqueness key. A normalized reference dominates. Without one, the normalized
    /// sender (email, else phone) is combined with the subject and the arrival time, or with a
    /// hash of the trimmed message text when no time is given. Returns <see langword="null"/>
    /// when neither a reference nor a sender identity is available.
    /// </summary>
    public static string? IntakeKey(
        string tenantScope,
        string? externalReference,
        string? senderEmail,
        string? senderPhone,
        string? subject,
        DateTimeOffset? receivedAtUtc,
        string? messageText)
    {
        if (string.IsNullOrWhiteSpace(tenantScope))
            throw new ArgumentException("A tenant scope is required for an intake key.", nameof(tenantScope));

        var scope = tenantScope.Trim();
        string basis;
        var reference = NormalizeReference(externalReference);
        if (reference is not null)
        {
            basis = "reference\n" + reference;
        }
        else
        {
            var sender = ClientIdentity.NormalizeEmail(senderEmail) is { } email
                ? "email:" + email
                : ClientIdentity.NormalizePhone(senderPhone) is { } phone ? "phone:" + phone : null;
            if (sender is null)
                return null;

            var arrival = receivedAtUtc is { } timestamp
                ? "at:" + timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                : "text:" + Hex(messageText?.Trim() ?? "");
            basis = $"sender\n{sender}\n{subject?.Trim()}\n{arrival}";
        }

        // The tenant is length-prefixed before hashing, so tenant and basis cannot collide by
        // concatenation. The fixed-length hash keeps the key small.
        var payload = $"inquiry-capture-v1\n{scope.Length}:{scope}\n{basis}";
        return IntakeKeyPrefix + Hex(payload);
    }

    private static string Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
