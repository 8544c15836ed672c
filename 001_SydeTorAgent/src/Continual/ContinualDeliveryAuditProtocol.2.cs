/*
 * Pins the delivery-audit policy and turns a verifier's raw reply into a ContinualDeliveryAudit.
 * The policy text is hashed into ProtocolSha256, and the numeric limits are exposed as constants
 * beside it. TryParseStrictPhysicalResponse accepts only a whole JSON object with the five known
 * keys, each of the right JSON kind, and reports separately whether hostDisposition was present.
 * Values such as the verdict word are copied as given; this parser checks their shape, not their
 * meaning.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Closed versioned admission policy for automatic delivery review.
/// </summary>
public static class ContinualDeliveryAuditProtocol
{
    public const int Version = 1;
    public const int ShapeVersion = 1;
    public const int MaximumAudits = 2;
    public const int MaximumPhysicalCallsPerAudit = 1;
    public const int MaximumAuditedOutputCharacters = 6000;
    /// <summary>
    /// The limits appear here as text as well as in the constants above, so changing a constant
    /// alone leaves ProtocolSha256 unchanged.
    /// </summary>
    private const string CanonicalPolicy =
        "continual-delivery-audit/v1|exact-candidate|strict-original-single-json-object|exact-keys:"
        + "verdict,reason,evidenceReferences,observedReceiptReferences,hostDisposition|"
        + "verdict:delivered,retry,needs_user_help|reason:nonblank-string|references:string-arrays|"
        + "delivered-disposition:completed,waiting_for_input|other-disposition:null|"
        + "repair:only-delivered-valid-disjoint-successful-references-and-reason-with-missing-or-invalid-disposition|max-logical-audits:2|"
        + "max-physical-calls-per-audit:1|max-full-output-chars:6000|unknown-sealed|no-action-replay";
    /// <summary>
    /// Computed once when the class is first used: SHA-256 over the UTF-8 policy bytes, giving 64
    /// lowercase hex characters, so any edit to the policy text changes it.
    /// </summary>
    public static string ProtocolSha256 { get; } = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(CanonicalPolicy))).ToLowerInvariant();

    /// <summary>
    /// Convenience overload for callers that do not need to tell an absent hostDisposition from an
    /// explicit null.
    /// </summary>
    public static bool TryParseStrictPhysicalResponse(
        string? text, out ContinualDeliveryAudit? audit) =>
        TryParseStrictPhysicalResponse(text, out audit, out _);

    /// <summary>
    /// Parses the exact native verifier JSON object. No preamble, fence, substring,
    /// duplicate key or unknown key is accepted into the saved delivery contract.
    /// </summary>
    public static bool TryParseStrictPhysicalResponse(
        string? text, out ContinualDeliveryAudit? audit,
        out bool hostDispositionPresent)
    {
        // Both outputs are reset first, so every false return leaves audit null and the flag
        // false.
        audit = null;
        hostDispositionPresent = false;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        try
        {
            // Default parse options reject comments, trailing commas and any text after the object
            // by throwing JsonException, which the catch below turns into false.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            string? verdict = null, reason = null, disposition = null;
            List<string>? references = null, observations = null;
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument keeps repeated properties, so this ordinal set is what rejects
                // {"verdict":"a","verdict":"b"}; key matching is case-sensitive, so "Verdict"
                // falls to the default case and fails.
                if (!names.Add(property.Name))
                {
                    return false;
                }
                switch (property.Name)
                {
                    case "verdict":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return false;
                        }
                        verdict = property.Value.GetString();
                        break;
                    case "reason":
                        if (property.Value.ValueKind != JsonValueKind.String)
                        {
                            return false;
                        }
                        reason = property.Value.GetString();
                        break;
                    case "evidenceReferences":
                        if (property.Value.ValueKind != JsonValueKind.Array
                            || !TryReadStringArray(property.Value, out references))
                        {
                            return false;
                        }
                        break;
                    case "observedReceiptReferences":
                        if (property.Value.ValueKind != JsonValueKind.Array
                            || !TryReadStringArray(property.Value, out observations))
                        {
                            return false;
                        }
                        break;
                    case "hostDisposition":
                        if (property.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                        {
                            return false;
                        }
                        // A JSON null is accepted and stored as null, the same as an absent key;
                        // only the presence flag tells the two apart.
                        disposition = property.Value.ValueKind == JsonValueKind.Null
                            ? null : property.Value.GetString();
                        break;
                    default:
                        return false;
                }
            }
            // Both arrays must be present but may be empty, while verdict and reason must hold
            // non-whitespace text.
            if (string.IsNullOrWhiteSpace(verdict)
                || string.IsNullOrWhiteSpace(reason)
                || references is null || observations is null)
            {
                return false;
            }
            audit = new ContinualDeliveryAudit
            {
                Verdict = verdict,
                Reason = reason,
                EvidenceReferences = references,
                ObservedReceiptReferences = observations
            };
            hostDispositionPresent = names.Contains("hostDisposition");
            audit.HostDisposition = disposition;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Fills values in order and fails on the first item that is not a non-blank string; an empty
    /// array succeeds with an empty list.
    /// </summary>
    private static bool TryReadStringArray(JsonElement element, out List<string> values)
    {
        values = [];
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(item.GetString()))
            {
                return false;
            }
            values.Add(item.GetString()!);
        }
        return true;
    }
}
