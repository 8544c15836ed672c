/*
 * Holds the fixed limits of a versioned delivery audit, a lowercase hex SHA-256 fingerprint of a
 * canonical policy string, and a strict parser that turns one JSON object response into a
 * ContinualDeliveryAudit. The parser reads each property once and rejects any unknown or repeated
 * key and any wrong value type. It then requires verdict, reason and both reference arrays before
 * building the audit. hostDisposition is optional, and whether it appeared is reported separately.
 * Malformed JSON yields false rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Versioned bounded Delivery audit for exact session-owned DeliveryCandidates.
/// </summary>
public static class ContinualDeliveryAuditProtocol
{
    public const int Version = 1;
    public const int ShapeVersion = 1;
    public const int MaximumAudits = 2;
    public const int MaximumPhysicalCallsPerAudit = 1;
    public const int MaximumAuditedOutputCharacters = 6000;
    /// <summary>
    /// Any change to this text, even one character, changes ProtocolSha256, so the hash acts as a
    /// fingerprint of the exact policy wording.
    /// </summary>
    private const string CanonicalPolicy =
        "continual-delivery-audit/v1|exact-candidate|strict-original-single-json-object" +
        "|exact-keys:verdict,reason,evidenceReferences,observedReceiptReferences,hostDisposition" +
        "|verdict:delivered,retry,needs_user_help|reason:nonblank-string|references:string-arrays" +
        "|delivered-disposition:completed,waiting_for_input|other-disposition:null" +
        "|repair:only-delivered-valid-disjoint-successful-references-and-reason-with-missing-or-invalid-disposition" +
        "|max-logical-audits:2|max-physical-calls-per-audit:1|max-full-output-chars:6000|unknown-sealed|no-action-replay";
    /// <summary>
    /// Computed once, from the UTF-8 bytes of the policy, as 64 lowercase hex characters.
    /// </summary>
    public static string ProtocolSha256 { get; } =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalPolicy))).ToLowerInvariant();

    /// <summary>
    /// Strictly parses only the original bounded physical audit response: exact
    /// verdict/reason/reference properties, no extra text/markdown/fields/duplicates,
    /// and non-blank string references.
    /// </summary>
    public static bool TryParseStrictPhysicalResponse(string text, out ContinualDeliveryAudit audit)
        => TryParseStrictPhysicalResponse(text, out audit, out _);

    /// <summary>
    /// Reports whether the hostDisposition key appeared, which lets a caller tell an absent key
    /// from an explicit null, since both leave HostDisposition null.
    /// </summary>
    public static bool TryParseStrictPhysicalResponse(string text, out ContinualDeliveryAudit? audit, out bool hostDispositionPresent)
    {
        audit = null;
        hostDispositionPresent = false;
        // Null, empty or whitespace-only text is rejected before parsing, so JsonDocument.Parse
        // never sees it.
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            // With default options, comments, trailing commas and any text after the root value
            // make Parse throw JsonException, which the catch below turns into false.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            string? verdict = null;
            string? reason = null;
            string? hostDisposition = null;
            List<string>? evidence = null;
            List<string>? receipts = null;
            var properties = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument keeps repeated property names, so the ordinal set catches them. Two
                // "verdict" keys return false instead of letting the last one win. Matching is
                // case-sensitive, so "Verdict" falls to the default branch and fails.
                if (!properties.Add(property.Name)) return false;
                switch (property.Name)
                {
                    case "verdict":
                        if (property.Value.ValueKind != JsonValueKind.String) return false;
                        verdict = property.Value.GetString();
                        break;
                    case "reason":
                        if (property.Value.ValueKind != JsonValueKind.String) return false;
                        reason = property.Value.GetString();
                        break;
                    case "evidenceReferences":
                        if (property.Value.ValueKind != JsonValueKind.Array || !TryReadStringArray(property.Value, out evidence)) return false;
                        break;
                    case "observedReceiptReferences":
                        if (property.Value.ValueKind != JsonValueKind.Array || !TryReadStringArray(property.Value, out receipts)) return false;
                        break;
                    case "hostDisposition":
                        // Null is accepted and stored as null. A number, boolean, array or object
                        // fails.
                        if (property.Value.ValueKind is not JsonValueKind.String and not JsonValueKind.Null) return false;
                        hostDisposition = property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.GetString();
                        break;
                    default:
                        return false;
                }
            }
            // An empty reference array is acceptable, because only null marks a missing property.
            // A blank verdict or reason fails.
            if (string.IsNullOrWhiteSpace(verdict) || string.IsNullOrWhiteSpace(reason) || evidence is null || receipts is null) return false;
            audit = new ContinualDeliveryAudit
            {
                Verdict = verdict,
                Reason = reason,
                EvidenceReferences = evidence,
                ObservedReceiptReferences = receipts
            };
            // Set only after every check has passed. On any earlier return it stays false.
            hostDispositionPresent = properties.Contains("hostDisposition");
            audit.HostDisposition = hostDisposition;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops at the first non-string or blank item, so ["a", " "] fails. The caller then returns
    /// false, and the partly filled list is not used.
    /// </summary>
    private static bool TryReadStringArray(JsonElement element, out List<string> values)
    {
        values = new();
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString())) return false;
            values.Add(item.GetString()!);
        }
        return true;
    }
}
