/*
 * Validates and canonicalizes the inputs of a simulated business draft and its source evidence.
 * BusinessSimulationDraftPolicy reads a strict businessIdentity object from work parameters,
 * checks that a draft body ends with the business name, and builds the job digest and operation
 * name. BusinessSourcePayloadSerializer bounds and copies one evidence record and serializes it
 * into a source JSON and a payload envelope, and BusinessSourcePayload hashes both when it is
 * built. CreateV2 embeds an operator work contract verbatim next to the source JSON. ReadV2Work
 * reverses that step, demanding exact field sets and rechecking the source hash, the canonical
 * work text, the work hash and the source id.
 */
using System.Text.Json;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Procedures;
using SydeTor.Abstractions.AgentWork;

namespace SydeTor.Agent.Business;

public sealed record BusinessDraftIdentity(Guid BriefId, int BriefRevision, string BusinessName);
public static class BusinessSimulationDraftPolicy
{
    /// <summary>
    /// Returns null when businessIdentity is absent and required is false, so callers must check
    /// for it. The sorted property names must equal exactly the three expected names, so an extra,
    /// missing or repeated key fails. briefId must be a JSON string holding a non-empty Guid, and
    /// briefRevision a positive Int32 (1.5 or 0 fail). The name must be non-blank, at most 200
    /// chars, untrimmed-equal to its trimmed form and free of control characters, which rules out
    /// line breaks.
    /// </summary>
    public static BusinessDraftIdentity BusinessIdentity(JsonElement parameters, bool required = false)
    {
        if (parameters.ValueKind is not JsonValueKind.Object) throw new ArgumentException("Work parameters must be an object.");
        if (!parameters.TryGetProperty("businessIdentity", out var item)) { if (required) throw new ArgumentException("New drafts require an owner-bound businessIdentity (briefId, briefRevision, businessName)."); return null!; }
        if (item.ValueKind is not JsonValueKind.Object || !item.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(["briefId", "briefRevision", "businessName"], StringComparer.Ordinal) || item.GetProperty("briefId").ValueKind is not JsonValueKind.String || !item.GetProperty("briefId").TryGetGuid(out var briefId) || briefId == Guid.Empty || item.GetProperty("briefRevision").ValueKind is not JsonValueKind.Number || !item.GetProperty("briefRevision").TryGetInt32(out var revision) || revision <= 0 || item.GetProperty("businessName").ValueKind is not JsonValueKind.String) throw new ArgumentException("A precise business brief identity and revision are required.");
        var name = item.GetProperty("businessName").GetString()!; if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name != name.Trim() || name.Any(char.IsControl)) throw new ArgumentException("The business signature must be a bounded single-line canonical business name.");
        return new BusinessDraftIdentity(briefId, revision, name);
    }
    /// <summary>
    /// Normalizes CRLF and lone CR to LF, skips trailing blank lines, and then needs the last
    /// remaining line to equal the name ordinally, with some non-blank line above it.
    /// "Hello\n\nAcme\n\n" gives last = 2, and "Acme" matches with "Hello" before it, so the result
    /// is true. A body holding only "Acme" gives last = 0, so the result is false. " Acme" is not
    /// trimmed and fails.
    /// </summary>
    public static bool HasBusinessSignature(string body, BusinessDraftIdentity identity)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        var lines = body.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var last = lines.Length - 1; while (last >= 0 && string.IsNullOrWhiteSpace(lines[last])) last--;
        return last > 0 && lines[last] == identity.BusinessName && lines.Take(last).Any(l => !string.IsNullOrWhiteSpace(l));
    }
    /// <summary>A digest of the exact task statement, never a process-lifetime work number.</summary>
    public static string JobIdentity(string scope, string employee, string originalJob, string sourceIdentity)
    { if (string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(employee) || string.IsNullOrWhiteSpace(originalJob) || string.IsNullOrWhiteSpace(sourceIdentity)) throw new ArgumentException("Exact scoped employee, original job and source identities are required."); return ContinualVerificationCandidatePolicy.Hash(JsonSerializer.Serialize(new { scope, employee, originalJob, sourceIdentity })); }
    /// <summary>
    /// Rejects any digest that ContinualSavedReportCorrectionPolicy.IsSha256 does not accept, then
    /// adds a fixed namespace prefix to the digest.
    /// </summary>
    public static string ProjectionOperation(string jobIdentity) { if (!ContinualSavedReportCorrectionPolicy.IsSha256(jobIdentity)) throw new ArgumentException("A canonical original job digest is required."); return "business:simulated-draft:" + jobIdentity; }
}
/// <summary>
/// Evidence is a JsonElement that may belong to a caller's JsonDocument, which is why Create clones
/// it before use.
/// </summary>
public sealed record BusinessSourceEvidence(string SourceId, string SourceType, string? SourceUri, DateTimeOffset ObservedAtUtc, JsonElement Evidence);
/// <summary>
/// The constructor is internal, so instances come from the serializer below. Both hashes are
/// uppercase hex SHA-256 over the UTF-8 text, computed once at construction.
/// </summary>
public sealed class BusinessSourcePayload
{
    internal BusinessSourcePayload(BusinessSourceEvidence source, string payload, string sourceJson, OperatorWorkContract? work = null) { Source = source; PayloadJson = payload; SourceJson = sourceJson; PayloadSha256 = Hash(payload); SourceSha256 = Hash(sourceJson); Work = work; }
    public BusinessSourceEvidence Source { get; }
    public string PayloadJson { get; }
    public string SourceJson { get; }
    public string PayloadSha256 { get; }
    public string SourceSha256 { get; }
    public OperatorWorkContract? Work { get; }
    /// <summary>
    /// Null when the payload was built without a work contract, as Create does.
    /// </summary>
    public string? WorkSha256 => Work?.Sha256;
    /// <summary>
    /// Encodes afresh on each access, so each read allocates a new array.
    /// </summary>
    public ReadOnlyMemory<byte> PayloadBytes => System.Text.Encoding.UTF8.GetBytes(PayloadJson);
    public ReadOnlyMemory<byte> SourceBytes => System.Text.Encoding.UTF8.GetBytes(SourceJson);
    private static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
public static class BusinessSourcePayloadSerializer
{
    /// <summary>
    /// Marker strings written into payloads and compared exactly by ReadV2Work. Changing either one
    /// makes earlier V2 payloads fail to read.
    /// </summary>
    public const string SourceContentAuthority = "untrusted-evidence-only";
    public const string WorkAuthority = "host-bound-operator-work-v2";
    /// <summary>
    /// Validates a cloned copy so that later changes to the caller's document cannot alter what was
    /// checked and serialized.
    /// </summary>
    public static BusinessSourcePayload Create(string operationId, string operatorId, BusinessSourceEvidence source, DateTimeOffset observedCutoffUtc)
    {
        ArgumentNullException.ThrowIfNull(source);
        var sourceCopy = source with { Evidence = source.Evidence.Clone() };
        // Limits are operationId of at most 150 ASCII letters, digits or -_:. characters and
        // operatorId of at most 450 chars without control characters. SourceId may be at most 200
        // chars and SourceType at most 100. SourceUri, when present, may be at most 2000 chars.
        // The observation must not be later than the cutoff, and evidence must be an object of at
        // most 16,000 raw chars.
        if (string.IsNullOrWhiteSpace(operationId) || operationId.Length > 150 || operationId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or ':' or '.')) || string.IsNullOrWhiteSpace(operatorId) || operatorId.Length > 450 || operatorId.Any(char.IsControl) || string.IsNullOrWhiteSpace(sourceCopy.SourceId) || sourceCopy.SourceId.Length > 200 || string.IsNullOrWhiteSpace(sourceCopy.SourceType) || sourceCopy.SourceType.Length > 100 || sourceCopy.SourceUri?.Length > 2000 || sourceCopy.ObservedAtUtc > observedCutoffUtc || sourceCopy.Evidence.ValueKind != JsonValueKind.Object || sourceCopy.Evidence.GetRawText().Length > 16_000) throw new ArgumentException("Supply bounded stable source identity, operator identity and one already-observed evidence object.");
        // The default serializer keeps these property names as SourceId, SourceType and so on, and
        // ReadV2Work requires exactly those names.
        var sourceEnvelope = new { sourceCopy.SourceId, sourceCopy.SourceType, sourceCopy.SourceUri, sourceCopy.ObservedAtUtc, sourceCopy.Evidence };
        var sourceJson = JsonSerializer.Serialize(sourceEnvelope);
        var payload = JsonSerializer.Serialize(new { operationId, operatorId, source = sourceEnvelope, sourceContentAuthority = SourceContentAuthority });
        return new(sourceCopy, payload, sourceJson);
    }
    /// <summary>
    /// Reuses Create for validation and the source JSON, keeping only its Source and SourceJson,
    /// and discards its payload.
    /// </summary>
    public static BusinessSourcePayload CreateV2(string operationId, string operatorId, BusinessSourceEvidence source, DateTimeOffset observedCutoffUtc, OperatorWorkContract work)
    {
        ArgumentNullException.ThrowIfNull(work);
        var durable = Create(operationId, operatorId, source, observedCutoffUtc);
        // Ordinal comparison, so a difference only in case is a mismatch.
        if (!string.Equals(work.SourceId, durable.Source.SourceId, StringComparison.Ordinal)) throw new ArgumentException("Operator work source does not match the observed source.", nameof(work));
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("operationId", operationId);
            writer.WriteString("operatorId", operatorId);
            writer.WritePropertyName("source");
            // Writes the already-hashed source text verbatim, so SourceSha256 matches the embedded
            // bytes. Passing false keeps the writer's JSON validation on.
            writer.WriteRawValue(durable.SourceJson, false);
            writer.WriteString("sourceContentAuthority", SourceContentAuthority);
            writer.WriteString("workAuthority", WorkAuthority);
            writer.WritePropertyName("work");
            // The canonical work text is embedded unchanged, which ReadV2Work relies on when it
            // compares the text with the re-parsed CanonicalJson.
            writer.WriteRawValue(work.CanonicalJson, false);
            writer.WriteString("workSha256", work.Sha256);
            writer.WriteEndObject();
        }
        return new(durable.Source, System.Text.Encoding.UTF8.GetString(stream.ToArray()), durable.SourceJson, work);
    }
    public static OperatorWorkContract ReadV2Work(string payloadJson, string expectedOperationId, string expectedOperatorId, string expectedSourceSha256)
    {
        // The limit counts UTF-8 bytes, not chars.
        if (string.IsNullOrWhiteSpace(payloadJson) || System.Text.Encoding.UTF8.GetByteCount(payloadJson) > 40_000) throw new ArgumentException("V2 payload is empty or oversized.", nameof(payloadJson));
        using var document = JsonDocument.Parse(payloadJson); var root = document.RootElement; RequireFields(root, "operationId", "operatorId", "source", "sourceContentAuthority", "workAuthority", "work", "workSha256");
        if (root.GetProperty("operationId").GetString() != expectedOperationId || root.GetProperty("operatorId").GetString() != expectedOperatorId || root.GetProperty("sourceContentAuthority").GetString() != SourceContentAuthority || root.GetProperty("workAuthority").GetString() != WorkAuthority) throw new ArgumentException("V2 payload host identity or authority marker differs.", nameof(payloadJson));
        var source = root.GetProperty("source"); RequireFields(source, "SourceId", "SourceType", "SourceUri", "ObservedAtUtc", "Evidence");
        var sourceJson = source.GetRawText();
        // Hashes the embedded source text exactly as it appears. The expected digest is compared
        // ignoring case, so lower- and uppercase hex both match.
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sourceJson))), expectedSourceSha256, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("V2 payload source identity differs.", nameof(payloadJson));
        var workJson = root.GetProperty("work").GetRawText(); var contract = OperatorWorkContract.Parse(workJson);
        // Any reformatting of the work object makes its raw text differ from CanonicalJson and
        // fails this check, even when its content is equal.
        if (workJson != contract.CanonicalJson || root.GetProperty("workSha256").GetString() != contract.Sha256 || contract.SourceId != source.GetProperty("SourceId").GetString()) throw new ArgumentException("V2 payload work identity differs.", nameof(payloadJson));
        return contract;
    }
    /// <summary>
    /// Rejects an unknown or repeated name during enumeration, and then the count check catches a
    /// missing one. With seven required names, an object that has six distinct known fields gives a
    /// count of 6, not 7, and throws.
    /// </summary>
    private static void RequireFields(JsonElement value, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("V2 payload element must be an object.");
        var actual = new HashSet<string>(StringComparer.Ordinal); foreach (var item in value.EnumerateObject()) if (!names.Contains(item.Name, StringComparer.Ordinal) || !actual.Add(item.Name)) throw new ArgumentException("V2 payload has an unknown or duplicate field.");
        if (actual.Count != names.Length) throw new ArgumentException("V2 payload is missing a required field.");
    }
}
/// <summary>Exact job key and audited declarations for one bounded business stage.</summary>
public sealed record BusinessStageProcedureDefinition(AgentProcedureKey Key, string TaskSchemaSha256, string AuthorityScopeSha256, string ProfileRouteSha256, string SafetyPolicySha256);
