namespace SydeTor.Agent.Continual;

using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>One model-requested tool observation used for objective progress evidence.</summary>
public sealed record ContinualProgressEvidence(
    /// <summary>The tool that produced the observation.</summary>
    string ToolName,
    /// <summary>The model-supplied tool input, not necessarily the effective path scope.</summary>
    string InputJson,
    /// <summary>The tool result that informed the model's next action.</summary>
    string Result,
    /// <summary>Whether the tool result represents an error.</summary>
    bool IsError,
    /// <summary>Files/artifacts observed after the call, without confusing observation time for authored content.</summary>
    string SideEffect);

/// <summary>
/// Deterministically distinguishes objective progress from authorization churn.
/// </summary>
/// <remarks>
/// A prompt envelope or loop-owned model text is never enough to show progress: the fingerprint
/// covers only the model-requested tools and their outcomes.
/// </remarks>
public static class ContinualObjectiveProgressPolicy
{
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the distinct keys, sorted ordinally and joined by
    /// newlines. Each key is a JSON array, so newlines inside fields are escaped and cannot pose as
    /// a separator. Empty evidence hashes the empty string, which gives one fixed fingerprint.
    /// </summary>
    public static string Fingerprint(IEnumerable<ContinualProgressEvidence> evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Equivalent calls and metadata-only observations are evidence of
        // replay, not of a distinct state. Exact duplicates are collapsed and
        // the remaining entries are sorted, so call order does not matter.
        var keys = evidence
            .Select(static item => JsonSerializer.Serialize(
                new[]
                {
                    item.ToolName,
                    Canonicalize(item.InputJson, ignoreObservationMetadata: false),
                    Canonicalize(item.Result, ignoreObservationMetadata: true),
                    item.IsError ? "error" : "ok",
                    item.SideEffect
                }))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        // Outputs are externally visible results. Indexer-ETA or similar live
        // metadata is not a new state by itself; a changed digest or set of
        // produced files is. File content contributes through its result.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", keys)))).ToLowerInvariant();
    }

    /// <summary>
    /// When a prior evidence fingerprint exists, only evidence is compared; output fingerprints are
    /// compared only without one. With neither prior, the streak resets to 0. A negative count is
    /// treated as 0 and the count stops at int.MaxValue, so 2 with the same evidence becomes 3.
    /// </summary>
    public static int NextNoProgressCount(
        int current,
        string? priorOutputFingerprint,
        string outputFingerprint,
        string? priorEvidenceFingerprint,
        string evidenceFingerprint)
    {
        // Repeating an already-used approach is no-progress. A deliberate change
        // to a tool call or observed state resets the unproductive streak. A
        // permanent refusal can move the streak toward its bounded pause.
        var repeated = priorEvidenceFingerprint is not null
            ? string.Equals(priorEvidenceFingerprint, evidenceFingerprint, StringComparison.Ordinal)
            : priorOutputFingerprint is not null && string.Equals(priorOutputFingerprint, outputFingerprint, StringComparison.Ordinal);
        return repeated
            ? current == int.MaxValue ? int.MaxValue : Math.Max(0, current) + 1
            : 0;
    }

    /// <summary>
    /// Attended: 2s × 2^n capped at 300s, so 0 gives 2s, 3 gives 16s, and 8 or more gives 300s.
    /// Unattended with a streak: 60s × 2^n capped at 3600s, so 1 gives 120s, 5 gives 1920s, and 6
    /// or more gives 3600s. The exponent is clamped to 0..30.
    /// </summary>
    public static TimeSpan RetryBackoff(int noProgress, bool unattendedRepair = false)
    {
        // A zero streak never uses the unattended scale, so the first retry still waits 2s.
        var unattended = unattendedRepair && noProgress > 0;
        var scale = unattended ? 60d : 2d;
        var max = unattended ? 3600d : 300d;
        // Unattended repair retries simple obstacles soon, then gives the source
        // or substrate time to change instead of polling every few seconds.
        return TimeSpan.FromSeconds(Math.Min(max, scale * Math.Pow(2d, Math.Clamp(noProgress, 0, 30))));
    }

    /// <summary>
    /// Blank input becomes empty. Text that is not JSON is compared after line endings become \n
    /// and the text is trimmed, so CRLF and LF results fingerprint alike.
    /// </summary>
    private static string Canonicalize(string value, bool ignoreObservationMetadata)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        try
        {
            using var document = JsonDocument.Parse(value);
            using var stream = new MemoryStream();
            // The writer must be disposed, which flushes it, before the stream is read.
            using (var writer = new Utf8JsonWriter(stream))
            {
                WriteCanonical(writer, document.RootElement, ignoreObservationMetadata);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            return value.ReplaceLineEndings("\n").Trim();
        }
    }

    private static readonly HashSet<string> ObservationMetadata = new(StringComparer.OrdinalIgnoreCase)
    {
        "checkedAtUtc", "observedAtUtc", "retrievedAtUtc", "generatedAtUtc", "elapsedMs", "durationMs"
    };

    /// <summary>
    /// Object properties are written in ordinal name order, so key order does not change the
    /// fingerprint. Array order is kept, so reordered arrays still differ.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement element, bool ignoreObservationMetadata)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(static p => p.Name, StringComparer.Ordinal))
                {
                    // Metadata names are dropped case-insensitively and only on the top-level
                    // object. Nested calls pass false, so a nested elapsedMs still counts.
                    if (ignoreObservationMetadata && ObservationMetadata.Contains(property.Name)) continue;
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value, ignoreObservationMetadata: false);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) WriteCanonical(writer, item, ignoreObservationMetadata: false);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
