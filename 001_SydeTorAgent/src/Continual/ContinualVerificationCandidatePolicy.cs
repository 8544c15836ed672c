using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Binds a saved verification candidate to the exact output and authority it was captured for.
/// </summary>
public static class ContinualVerificationCandidatePolicy
{
    /// <summary>Provenance of a candidate saved by the host after an execution attempt.</summary>
    public const string ExecutionCheckpointProvenance = "execution-checkpoint";

    /// <summary>Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.</summary>
    public static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>Captures a candidate for the output of the snapshot's current attempt.</summary>
    public static ContinualVerificationCandidate Create(
        ContinualObjectiveSnapshot objective, string output, DateTimeOffset capturedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(objective);
        ArgumentNullException.ThrowIfNull(output);
        return new ContinualVerificationCandidate(
            objective.AttemptCount,
            Hash(output),
            AuthorityHash(objective),
            capturedAtUtc,
            ExecutionCheckpointProvenance);
    }

    /// <summary>
    /// True only when a candidate exists and was captured for exactly this output under the
    /// objective's current authority.
    /// </summary>
    public static bool Matches(ContinualObjectiveSnapshot objective, string output) =>
        objective.VerificationCandidate is { } candidate
        && string.Equals(candidate.OutputSha256, Hash(output ?? string.Empty), StringComparison.Ordinal)
        && string.Equals(candidate.AuthoritySha256, AuthorityHash(objective), StringComparison.Ordinal);

    /// <summary>A candidate produced by a saved-report correction must carry its correction provenance.</summary>
    public static bool RequiresCorrectionProvenance(ContinualVerificationCandidate? candidate) =>
        candidate is not null
        && string.Equals(candidate.Provenance, ContinualSavedReportCorrectionPolicy.Provenance, StringComparison.Ordinal);

    /// <summary>Stable identity of the whole candidate record; null when there is none.</summary>
    public static string? Identity(ContinualVerificationCandidate? candidate) =>
        candidate is null ? null : Hash(JsonSerializer.Serialize(candidate));

    /// <summary>The expectation a transition computed from this snapshot carries.</summary>
    public static ContinualVerificationExpectation Expect(
        ContinualObjectiveSnapshot objective, string? hostCompletionReceiptsSha256 = null) =>
        new(Identity(objective.VerificationCandidate), hostCompletionReceiptsSha256);

    /// <summary>True while the stored candidate is still the one the expectation was taken from.</summary>
    public static bool MatchesExpectation(
        ContinualObjectiveSnapshot objective, ContinualVerificationExpectation expected) =>
        string.Equals(Identity(objective.VerificationCandidate), expected.CandidateSha256, StringComparison.Ordinal);

    private static string AuthorityHash(ContinualObjectiveSnapshot objective) =>
        Hash(JsonSerializer.Serialize(new
        {
            objective.Id,
            objective.ObjectiveText,
            objective.ExecutorKey,
            Authority = objective.Authority?.Kind,
            AuthorityId = objective.Authority?.AuthorityId,
        }));
}
