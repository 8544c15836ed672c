/*
 * Turns a replacement procedure history into a self-checking acceptance command, and applies it.
 * Freeze records the expected prior history's version, active revision and SHA-256 digest,
 * serializes the replacement to JSON, then stamps a digest over all those fields. ReadReplacement
 * checks every field and that digest again, deserializes the snapshot, and confirms its key,
 * version, target revision and verification agree with the frozen fields. ApplyAsync calls
 * ReadReplacement first, then rereads the store and calls CompareExchangeAsync only when the
 * stored history still matches what was frozen.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Procedures;

/// <summary>
///     A fenced, immutable procedure-acceptance command. Callers construct only the fields that identify
///     a change; the canonical content digest and replacement snapshot are produced by this package
///     before any executor entry is reachable.
/// </summary>
public sealed record AgentProcedureAcceptanceCandidate
{
    /// <summary>
    /// Cap on the UTF-8 byte count of ReplacementJson (8 MiB), enforced in ReadReplacement.
    /// </summary>
    private const int MaximumSnapshotBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Serialization output depends on these options, so changing them changes every digest and
    /// makes already frozen candidates fail their ContentDigest check. Disallow makes deserializing
    /// a snapshot with an unknown property throw instead of silently dropping it.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    public AgentProcedureAcceptanceCandidate(
        int FormatVersion,
        AgentProcedureAcceptanceCandidateKind Kind,
        AgentProcedureKey Key,
        long ExpectedVersion,
        Guid? ExpectedActiveRevisionId,
        string ExpectedHistoryDigest,
        Guid? TargetRevisionId,
        string BindingFingerprint,
        string ToolFingerprint,
        AgentProcedureVerification Verification,
        string ReplacementJson,
        string ContentDigest)
    {
        this.FormatVersion = FormatVersion;
        this.Kind = Kind;
        this.Key = Key;
        this.ExpectedVersion = ExpectedVersion;
        this.ExpectedActiveRevisionId = ExpectedActiveRevisionId;
        this.ExpectedHistoryDigest = ExpectedHistoryDigest;
        this.TargetRevisionId = TargetRevisionId;
        this.BindingFingerprint = BindingFingerprint;
        this.ToolFingerprint = ToolFingerprint;
        this.Verification = Verification;
        this.ReplacementJson = ReplacementJson;
        this.ContentDigest = ContentDigest;
    }

    public int FormatVersion { get; init; }
    public AgentProcedureAcceptanceCandidateKind Kind { get; init; }
    public AgentProcedureKey Key { get; init; }
    public long ExpectedVersion { get; init; }
    public Guid? ExpectedActiveRevisionId { get; init; }
    public string ExpectedHistoryDigest { get; init; }
    public Guid? TargetRevisionId { get; init; }
    public string BindingFingerprint { get; init; }
    public string ToolFingerprint { get; init; }
    public AgentProcedureVerification Verification { get; init; }
    public string ReplacementJson { get; init; }
    public string ContentDigest { get; init; }

    public void Deconstruct(
        out int FormatVersion,
        out AgentProcedureAcceptanceCandidateKind Kind,
        out AgentProcedureKey Key,
        out long ExpectedVersion,
        out Guid? ExpectedActiveRevisionId,
        out string ExpectedHistoryDigest,
        out Guid? TargetRevisionId,
        out string BindingFingerprint,
        out string ToolFingerprint,
        out AgentProcedureVerification Verification,
        out string ReplacementJson,
        out string ContentDigest)
    {
        FormatVersion = this.FormatVersion;
        Kind = this.Kind;
        Key = this.Key;
        ExpectedVersion = this.ExpectedVersion;
        ExpectedActiveRevisionId = this.ExpectedActiveRevisionId;
        ExpectedHistoryDigest = this.ExpectedHistoryDigest;
        TargetRevisionId = this.TargetRevisionId;
        BindingFingerprint = this.BindingFingerprint;
        ToolFingerprint = this.ToolFingerprint;
        Verification = this.Verification;
        ReplacementJson = this.ReplacementJson;
        ContentDigest = this.ContentDigest;
    }

    internal static AgentProcedureAcceptanceCandidate Freeze(
        AgentProcedureAcceptanceCandidateKind kind,
        AgentProcedureHistory expected,
        AgentProcedureHistory replacement,
        string binding,
        string tools,
        AgentProcedureVerification verification)
    {
        var current = expected ?? new AgentProcedureHistory(
            replacement.Key,
            0L,
            null,
            Array.Empty<AgentProcedureRevision>());

        var candidate = new AgentProcedureAcceptanceCandidate(
            FormatVersion: 1,
            kind,
            replacement.Key,
            current.Version,
            current.ActiveRevisionId,
            HistoryDigest(current),
            replacement.ActiveRevisionId,
            binding,
            tools,
            verification,
            JsonSerializer.Serialize(replacement, SnapshotOptions),
            string.Empty);
        // ComputeDigest leaves out ContentDigest, so filling it in afterwards does not change the
        // hash it is checked against.
        candidate = candidate with { ContentDigest = candidate.ComputeDigest() };
        // Validates at once, so Freeze throws instead of returning a candidate that ApplyAsync
        // would later reject, for example a replacement whose Version is not current.Version + 1.
        candidate.ReadReplacement();
        return candidate;
    }

    public AgentProcedureHistory ReadReplacement()
    {
        // Both digests must be 64 hex characters, the length of SHA-256 as hex. Digest emits
        // uppercase and the comparison is ordinal, so a lowercase ContentDigest passes the hex
        // test but fails the final equality. Rejecting long.MaxValue keeps the later
        // ExpectedVersion + 1 in range.
        if (FormatVersion != 1 ||
            !Enum.IsDefined(Kind) ||
            ExpectedVersion is < 0 or long.MaxValue ||
            Key is null ||
            Verification is null ||
            ReplacementJson is null ||
            ExpectedHistoryDigest is not { Length: 64 } ||
            ExpectedHistoryDigest.Any(c => !Uri.IsHexDigit(c)) ||
            ContentDigest is not { Length: 64 } ||
            ContentDigest.Any(c => !Uri.IsHexDigit(c)) ||
            TargetRevisionId == Guid.Empty ||
            ExpectedActiveRevisionId == Guid.Empty ||
            string.IsNullOrWhiteSpace(Key.ProfileId) ||
            string.IsNullOrWhiteSpace(Key.AgentId) ||
            string.IsNullOrWhiteSpace(Key.TaskId) ||
            string.IsNullOrWhiteSpace(BindingFingerprint) ||
            string.IsNullOrWhiteSpace(ToolFingerprint) ||
            string.IsNullOrWhiteSpace(Verification.VerifierId) ||
            string.IsNullOrWhiteSpace(Verification.EvidenceHash) ||
            Encoding.UTF8.GetByteCount(ReplacementJson) > MaximumSnapshotBytes ||
            !string.Equals(ContentDigest, ComputeDigest(), StringComparison.Ordinal))
        {
            throw new InvalidDataException("Invalid frozen procedure acceptance intent.");
        }

        var replacement = JsonSerializer.Deserialize<AgentProcedureHistory>(
            ReplacementJson,
            SnapshotOptions) ?? throw new InvalidDataException("Missing procedure replacement snapshot.");
        // With ExpectedVersion 4, the snapshot must carry Version 5. The distinct-id test rejects
        // duplicate revision ids, which also stops SingleOrDefault below from throwing its own
        // exception on two matches.
        if (replacement.Key != Key ||
            replacement.Version != checked(ExpectedVersion + 1L) ||
            replacement.ActiveRevisionId != TargetRevisionId ||
            replacement.Revisions.Select(r => r.Id).Distinct().Count() != replacement.Revisions.Count)
        {
            throw new InvalidDataException("Procedure replacement identity does not match its frozen intent.");
        }

        var target = TargetRevisionId is Guid id
            ? replacement.Revisions.SingleOrDefault(r => r.Id == id)
            : null;
        // && binds tighter than ||, so the test reads (promotion without target) || (target given
        // and not matched). A target must be present, Active, verified and bound to the same two
        // fingerprints. A non-promotion with no target skips these checks.
        if (Kind == AgentProcedureAcceptanceCandidateKind.PromoteRevision &&
            TargetRevisionId is null ||
            TargetRevisionId is not null &&
            (target is null ||
             target.State != AgentProcedureRevisionState.Active ||
             target.Verification is null ||
             target.BindingFingerprint != BindingFingerprint ||
             target.ToolFingerprint != ToolFingerprint))
        {
            throw new InvalidDataException("Procedure acceptance target is not the verified bound revision.");
        }

        // target is non-null here because the previous check already threw for a promotion without
        // a matching target.
        if (Kind == AgentProcedureAcceptanceCandidateKind.PromoteRevision &&
            target!.Verification != Verification)
        {
            throw new InvalidDataException("Procedure promotion proof differs from its frozen verification.");
        }

        return replacement;
    }

    /// <summary>
    /// A null current stands for an empty version-0 history under Key. The ActiveRevisionId
    /// comparison then requires ExpectedActiveRevisionId to be null. The digest catches revision
    /// changes even when version and active id happen to match.
    /// </summary>
    public bool MatchesExpectedHistory(AgentProcedureHistory? current)
        => (current?.Key ?? Key) == Key &&
           (current?.Version ?? 0L) == ExpectedVersion &&
           current?.ActiveRevisionId == ExpectedActiveRevisionId &&
           string.Equals(
               HistoryDigest(current ?? new AgentProcedureHistory(Key, 0L, null, Array.Empty<AgentProcedureRevision>())),
               ExpectedHistoryDigest,
               StringComparison.Ordinal);

    internal async Task<bool> ApplyAsync(
        IAgentProcedureStore store,
        CancellationToken ct)
    {
        // Validation runs before the store read, so a malformed candidate throws rather than
        // returning false.
        var replacement = ReadReplacement();
        var current = await store.GetAsync(Key, ct).ConfigureAwait(false);
        if (!MatchesExpectedHistory(current))
            return false;

        // The version compare-exchange guards the gap between GetAsync and this write, when
        // another writer could have advanced the history after the match check.
        return await store.CompareExchangeAsync(Key, ExpectedVersion, replacement, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The anonymous object's property order and names fix the JSON that is hashed, so reordering
    /// or renaming them changes every digest.
    /// </summary>
    private string ComputeDigest()
        => Digest(JsonSerializer.Serialize(new
        {
            FormatVersion,
            Kind,
            Key,
            ExpectedVersion,
            ExpectedActiveRevisionId,
            ExpectedHistoryDigest,
            TargetRevisionId,
            BindingFingerprint,
            ToolFingerprint,
            Verification,
            ReplacementJson,
        }, SnapshotOptions));

    private static string HistoryDigest(AgentProcedureHistory history)
        => Digest(JsonSerializer.Serialize(history, SnapshotOptions));

    /// <summary>
    /// Produces 64 uppercase hex characters from the SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

/// <summary>
///     A custody boundary explicitly fenced for an exact absolute filesystem object.
/// </summary>
public sealed record AgentProcedureAuthorityFenceResource(
    string HostPath,
    AgentProcedureAuthorityResourceKind Kind,
    IReadOnlyList<AgentProcedureAuthorityBoundary> Boundaries);
