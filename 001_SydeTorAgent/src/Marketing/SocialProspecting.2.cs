/*
 * Holds an operator plan and checks it in full, alongside the records that pass candidates, follow
 * state and counts between the cycle and its journal. Checks on a plan include the runbook file on
 * disk: its path, size, SHA-256 hash and parsed section. A cycle saves a SocialProspectEvidence
 * for each qualified candidate and reads its queued work back as SocialProspectWork. Each follow
 * attempt produces a SocialFollowOutcome, and SocialCycleResult totals the counts for one run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Marketing;

/// <summary>Exact, operator-approved plan. No generated text or code is executed from this boundary.</summary>
public sealed class SocialProspectingPlan
{
    /// <summary>
    /// Null lists become empty, and Validate runs before construction completes, so an invalid plan
    /// throws here. The cycle calls Validate again, which re-reads the runbook file at that time.
    /// </summary>
    public SocialProspectingPlan(string reviewedRunbookPath, string reviewedRunbookHash, string channel, string accountId, string query, IReadOnlyList<string>? requiredPhrases = null, IReadOnlyList<string>? excludedHandles = null, bool followEnabled = false)
    {
    ReviewedRunbookPath = reviewedRunbookPath; ReviewedRunbookHash = reviewedRunbookHash; Channel = channel; AccountId = accountId; Query = query; RequiredPhrases = requiredPhrases ?? []; ExcludedHandles = excludedHandles ?? []; FollowEnabled = followEnabled; Validate();
    }
    public string ReviewedRunbookPath { get; } public string ReviewedRunbookHash { get; } public string Channel { get; } public string AccountId { get; } public string Query { get; } public bool FollowEnabled { get; }
    public IReadOnlyList<string> RequiredPhrases { get; } public IReadOnlyList<string> ExcludedHandles { get; }
    public void Validate()
    {
    // The path must be absolute and already in normalized form, and the file must be 262,144 bytes
    // or smaller. Its lowercase hex SHA-256 must equal the stored hash. The parsed runbook must
    // also hold a section with that exact name, and the section's body must be over 80 characters
    // and contain the name.
    if (!System.IO.Path.IsPathRooted(ReviewedRunbookPath) || System.IO.Path.GetFullPath(ReviewedRunbookPath) != ReviewedRunbookPath || !System.IO.File.Exists(ReviewedRunbookPath) || new System.IO.FileInfo(ReviewedRunbookPath).Length > 262_144 || ReviewedRunbookHash != System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(ReviewedRunbookPath))).ToLowerInvariant() || LlmRouting.RunbookRegistry.Load(ReviewedRunbookPath).Parse().FirstOrDefault(s => s.Name == "X Research and Following Steward")?.BodyMarkdown is not { Length: > 80 } body || !body.Contains("X Research and Following Steward", StringComparison.Ordinal)) throw new ArgumentException("Only the exact reviewed X steward runbook is approved.");
        // Query must not carry edge whitespace. For example, " leads" fails because Trim changes
        // it.
        if (Channel != "x" || !ValidSubjectId(AccountId) || string.IsNullOrWhiteSpace(Query) || Query.Length > 120 || Query != Query.Trim()) throw new ArgumentException("Approve one reviewed channel/account, nonblank query no more than 120 characters, and exact target.");
        // There may be at most 16 phrases and 512 handles. Every entry must be non-blank, at most
        // 80 characters long, and free of control characters.
        if (RequiredPhrases.Count > 16 || ExcludedHandles.Count > 512 || RequiredPhrases.Concat(ExcludedHandles).Any(s => string.IsNullOrWhiteSpace(s) || s.Length is < 1 or > 80 || s.Any(char.IsControl))) throw new ArgumentException("Qualification material is invalid.");
    }
    /// <summary>
    /// Only ASCII digits are accepted, 1 to 20 of them. "12345" passes, while "12a" and "" fail.
    /// </summary>
    public static bool ValidSubjectId(string value) => value.Length is >= 1 and <= 20 && value.All(c => c is >= '0' and <= '9');
    /// <summary>
    /// Only ASCII letters, digits and '_' are accepted, 1 to 15 of them. Other Unicode letters
    /// fail.
    /// </summary>
    public static bool ValidHandle(string value) => value.Length is >= 1 and <= 15 && value.All(c => c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '_');
}

/// <summary>Snapshot of the connected X subject. Query/bio fields must never contain the credential, URLs, or callback parameters.</summary>
public sealed record SocialPerson(string Id, string Handle, string? Name, string? Bio, bool Protected);
/// <summary>
/// Complete tells whether Ids covers the entire following list. The cycle sends no new follow while
/// it is false.
/// </summary>
public sealed record SocialFollowing(bool Complete, IReadOnlySet<string> Ids);
public sealed record SocialProspectEvidence(SocialPerson Candidate, string Query, IReadOnlyList<string> Qualifications, DateTimeOffset ObservedAt);
public sealed record SocialFollowOutcome(SocialFollowState State, string Reason);
public sealed record SocialProspectWork(string Id, string TargetId, string AccountId, SocialFollowState State);
public interface ISocialProspectingJournal
{
    /// <summary>
    /// The cycle reads work, saves qualified candidates, reserves an item before following, then
    /// records the outcome. A false reserve result means no follow is sent for that item.
    /// </summary>
    System.Threading.Tasks.Task<IReadOnlyList<SocialProspectWork>> ReadWorkAsync(CancellationToken ct); System.Threading.Tasks.Task SaveCandidateAsync(SocialProspectEvidence evidence, CancellationToken ct); System.Threading.Tasks.Task<bool> ReserveDispatchAsync(string id, CancellationToken ct); System.Threading.Tasks.Task RecordOutcomeAsync(string id, SocialFollowOutcome outcome, CancellationToken ct);
}
/// <summary>
/// The counts describe one run only. AlreadyFollowing counts follows already present and follows
/// confirmed during the run.
/// </summary>
public sealed record SocialCycleResult(int CandidatesScreened, int QualifiedPairs, int AlreadyFollowing, int FollowsPending, int VerificationFailed, string Reason);
