/*
 * Checks a model-returned saved-report correction and the snapshot it starts from.
 * IsPreAuditParent gates which objective snapshots qualify, and TryParseStrictResponse turns a raw
 * response into a report plus typed references. ValidateReferences and ValidateResult then compare
 * those references with the required set and the registered kinds. ReservationIdentity and
 * ReferencesHash produce stable hashes for keying and for recording which references were used.
 * TryUnwrapFencedJsonObject removes one surrounding code fence from a JSON object without touching
 * its content.
 */
namespace SydeTor.Agent.Continual;

using System.Linq;
using System.Text.Json;

public sealed record ContinualReportCorrectionResponse(string Report, IReadOnlyList<ContinualReportReference> References);

public static class ContinualSavedReportCorrectionPolicy
{
    /// <summary>
    /// Caps both the required reference list and the number of entries accepted while parsing.
    /// </summary>
    public const int MaximumReferences = 32;
    public const int MaximumReportCharacters = 6000;
    public const int MaximumPhysicalCallsPerOriginalWork = 1;
    public const string Provenance = "saved-report-correction";

    /// <summary>
    /// True only for an uncertain, unscheduled, unleased snapshot whose pending candidate came from
    /// the execution checkpoint of the current attempt and still matches the last output, with a
    /// null output treated as empty.
    /// </summary>
    public static bool IsPreAuditParent(ContinualObjectiveSnapshot snapshot) =>
        snapshot.Status == ContinualObjectiveStatus.Uncertain
        && !snapshot.NextAttemptAtUtc.HasValue
        && snapshot.LeaseToken is null
        && snapshot.VerificationCandidatePending
        && snapshot.VerificationCandidate is { } c
        && c.Provenance == "execution-checkpoint"
        && c.ExecutionAttempt == snapshot.AttemptCount
        && ContinualVerificationCandidatePolicy.Matches(snapshot, snapshot.LastOutput ?? "");

    /// <summary>
    /// Returns null when the response passes and otherwise a reason code; a format failure is
    /// reported ahead of any reference mismatch.
    /// </summary>
    public static string? StrictReportGap(string output, IReadOnlyList<ContinualReportReference> required, IReadOnlyCollection<string> kinds) =>
        TryParseStrictResponse(output, out var strict)
            ? ValidateReferences(strict.References, required, kinds) ? null : "typed-canonical-reference-mismatch"
            : "invalid-strict-report-format";

    /// <summary>
    /// Uri.IsHexDigit accepts both cases, so 64 upper- or lower-case hex characters pass.
    /// </summary>
    public static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static string ReservationIdentity(string surface, string partitionKey, Guid originalWorkId)
    {
        // Rejecting blank or empty parts keeps different works from collapsing onto the same hash.
        if (string.IsNullOrWhiteSpace(surface) || string.IsNullOrWhiteSpace(partitionKey) || originalWorkId == Guid.Empty)
            throw new ArgumentException("A scoped original work identity is required.");
        // The same surface, partition key and work id always serialize identically, so retries
        // produce the same identity.
        return ContinualVerificationCandidatePolicy.Hash(
            JsonSerializer.Serialize(new { surface, partitionKey, originalWorkId }));
    }

    public static bool ValidateReferences(IReadOnlyList<ContinualReportReference>? returned, IReadOnlyList<ContinualReportReference> required, IReadOnlyCollection<string> registeredKinds)
    {
        // Rejects duplicate entries by default equality, null entries, unregistered kinds and any
        // field that fails Bounded.
        bool All(IReadOnlyList<ContinualReportReference> references) =>
            references.Distinct().Count() == references.Count &&
            references.All(r => r is not null && registeredKinds.Contains(r.Kind, StringComparer.Ordinal) &&
                Bounded(r.Kind, 64) && Bounded(r.RecordId, 256) && Bounded(r.SourceReceiptId, 256));

        // Because duplicates are rejected, equal counts plus set equality mean the same members in
        // any order: required [A,B] with returned [B,A] passes, while returned [A,A] fails.
        return returned is not null && required.Count is >= 1 and <= MaximumReferences &&
            returned.Count == required.Count && registeredKinds.Count > 0 &&
            All(required) && All(returned) &&
            returned.ToHashSet().SetEquals(required);
    }

    // Deterministically ordered digest of the references.
    // It deliberately does not extract or copy report prose.
    public static string ReferencesHash(IReadOnlyList<ContinualReportReference> references) =>
        ContinualVerificationCandidatePolicy.Hash(JsonSerializer.Serialize(references
            .OrderBy(r => r.Kind, StringComparer.Ordinal).ThenBy(r => r.RecordId, StringComparer.Ordinal)
            .ThenBy(r => r.SourceReceiptId, StringComparer.Ordinal).ToArray()));

    /// <summary>
    /// The trimmed report must differ from the trimmed original, so a response that only echoes the
    /// saved report is rejected.
    /// </summary>
    public static bool ValidateResult(ContinualReportCorrectionResponse? response, string originalOutput, IReadOnlyList<ContinualReportReference> required, IReadOnlyCollection<string> registeredKinds) =>
        response is not null && Bounded(response.Report, MaximumReportCharacters) &&
        !string.Equals(response.Report.Trim(), originalOutput.Trim(), StringComparison.Ordinal) && ValidateReferences(response.References, required, registeredKinds);

    // Balanced edge-label removal only. No prose extraction.
    public static bool TryUnwrapFencedJsonObject(string? text, out string unwrapped)
    {
        // On any failure the caller still gets the original text, or empty for null.
        unwrapped = text ?? "";
        if (text is null) return false;
        var candidate = text.Trim();
        // Two fences alone take six characters, so at least seven are needed for any content
        // between them.
        if (!candidate.StartsWith("```", StringComparison.Ordinal) || !candidate.EndsWith("```", StringComparison.Ordinal) || candidate.Length < 7)
            return false;
        var newline = candidate.IndexOf('\n');
        if (newline < 0) return false;
        // Only an empty info string or "json" in any case is accepted after the opening fence.
        var prefix = candidate[3..newline].Trim();
        if (prefix.Length > 0 && !prefix.Equals("json", StringComparison.OrdinalIgnoreCase)) return false;
        var inner = candidate[(newline + 1)..^3].Trim();
        // A nested fence or anything other than a brace-delimited body is rejected rather than
        // trimmed.
        if (inner.Contains("```", StringComparison.Ordinal) || !inner.StartsWith('{') || !inner.EndsWith('}'))
            return false;
        // Parsing confirms the body really is a single JSON object and not just brace-shaped text.
        try { using var document = System.Text.Json.JsonDocument.Parse(inner); if (document.RootElement.ValueKind != JsonValueKind.Object) return false; }
        catch (JsonException) { return false; }
        unwrapped = inner;
        return true;
    }

    public static bool TryParseStrictResponse(string? physicalResponse, out ContinualReportCorrectionResponse response)
    {
        response = null!;
        // Oversized input is refused before parsing.
        if (physicalResponse is null || physicalResponse.Length > 28_400) return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(physicalResponse);
            var root = document.RootElement;
            // Missing or extra properties fail here, which also makes the later GetProperty calls
            // safe.
            if (!ExactKeys(root, "report", "references") ||
                root.GetProperty("report").ValueKind != JsonValueKind.String ||
                root.GetProperty("references").ValueKind != JsonValueKind.Array)
                return false;
            var references = new List<ContinualReportReference>();
            foreach (var item in root.GetProperty("references").EnumerateArray())
            {
                // A further entry past the cap fails the whole response instead of being
                // truncated.
                if (references.Count == MaximumReferences || !ExactKeys(item, "kind", "recordId", "sourceReceiptId") ||
                    item.EnumerateObject().Any(p => p.Value.ValueKind != JsonValueKind.String)) return false;
                var reference = new ContinualReportReference(
                    item.GetProperty("kind").GetString()!,
                    item.GetProperty("recordId").GetString()!,
                    item.GetProperty("sourceReceiptId").GetString()!);
                if (!Bounded(reference.Kind, 64) || !Bounded(reference.RecordId, 256) || !Bounded(reference.SourceReceiptId, 256)) return false;
                references.Add(reference);
            }
            var report = root.GetProperty("report").GetString()!;
            if (!Bounded(report, MaximumReportCharacters)) return false;
            response = new ContinualReportCorrectionResponse(report, references);
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Value must be non-blank, within the length, free of leading or trailing whitespace, and free
    /// of control characters other than CR, LF and tab; " x" fails on the trim check.
    /// </summary>
    private static bool Bounded(string value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value == value.Trim() &&
        !value.Any(c => char.IsControl(c) && c is not ('\r' or '\n' or '\t'));

    /// <summary>
    /// Names are sorted and compared as sequences, so a repeated property such as two "report" keys
    /// gives an extra name and fails.
    /// </summary>
    private static bool ExactKeys(JsonElement value, params string[] required) =>
        value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(required.Order(StringComparer.Ordinal));
}
