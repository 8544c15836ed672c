/*
 * Enforces a repair-ticket lifecycle as pure functions that take the current ticket and a
 * requested change and either throw or return a new ticket record with Revision incremented by
 * one. Advance checks the caller's expected revision, then the stage transition table, then
 * stage-specific proof (commit hash, parseable version, published platforms), and carries each
 * field forward unless the change supplies a replacement. Verify accepts only Released tickets and
 * either closes them as Verified or sends them back to Reported with the release data cleared.
 * Every successful call bumps Revision, so each later call must pass the revision it just
 * received.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.Crm;

/// <summary>Reports whether the installed released build fixed the issue.</summary>
public sealed record ImprovementVerification(
    long ExpectedRevision,
    [property: Required, MaxLength(80)] string InstalledVersion,
    bool Passed,
    [property: Required, MaxLength(4000)] string Evidence);

/// <summary>Optimistically claims the next repair action.</summary>
public sealed record ImprovementClaim(
    long ExpectedRevision,
    [property: Required, MaxLength(120)] string Owner,
    [property: Range(1, 120)] int LeaseMinutes = 30);

/// <summary>Pure, idempotent transition rules for staff Improvement tickets.</summary>
public static class ImprovementTicketPolicy
{
    /// <summary>Applies a legal transition and rejects stale or skipped workflow updates.</summary>
    public static ImprovementTicket Advance(ImprovementTicket ticket, ImprovementAdvance change)
    {
        // A ticket at revision 7 rejects a change expecting 6, because another update has already
        // landed since the caller read it.
        if (ticket.Revision != change.ExpectedRevision)
            throw new InvalidOperationException("Ticket changed; reload before updating.");
        if (string.IsNullOrWhiteSpace(change.Evidence) || change.Evidence.Length > 4_000)
            throw new ArgumentException("Bounded evidence is required.");
        // Released may only move to Released again, with the same version and a matching or
        // omitted commit, which lets later calls add platform lanes without changing what was
        // shipped.
        var allowed = ticket.Stage switch
        {
            ImprovementStage.Reported => change.Stage is ImprovementStage.Reproduced or ImprovementStage.Deferred or ImprovementStage.NeedsInformation,
            ImprovementStage.NeedsInformation or ImprovementStage.Deferred => change.Stage is ImprovementStage.Reported,
            ImprovementStage.Reproduced => change.Stage is ImprovementStage.Fixing or ImprovementStage.NeedsInformation,
            ImprovementStage.Fixing => change.Stage is ImprovementStage.Reproduced or ImprovementStage.Validated or ImprovementStage.NeedsInformation,
            ImprovementStage.Validated => change.Stage is ImprovementStage.Reproduced or ImprovementStage.Released,
            ImprovementStage.Released => change.Stage == ImprovementStage.Released && change.ReleasedVersion == ticket.ReleasedVersion
                && (change.ChangeRevision is null || change.ChangeRevision == ticket.ChangeRevision),
            _ => false
        };
        if (!allowed) throw new InvalidOperationException($"Cannot move {ticket.Stage} to {change.Stage}.");
        // A null in the change keeps the stored value, so a commit hash recorded while Fixing
        // still satisfies the hash check when moving to Validated.
        var revision = change.ChangeRevision ?? ticket.ChangeRevision;
        var version = change.ReleasedVersion ?? ticket.ReleasedVersion;
        // Validation runs before the fallback, so a supplied but malformed branch or URL throws
        // instead of silently keeping the old value.
        var branch = ValidateBranchName(change.BranchName) ?? ticket.BranchName;
        var pullRequest = ValidatePullRequestUrl(change.PullRequestUrl) ?? ticket.PullRequestUrl;
        // The check uses the merged revision and accepts 40 to 64 hex characters, which covers
        // both 40-character and 64-character commit ids.
        if ((change.Stage is ImprovementStage.Validated or ImprovementStage.Released)
            && (revision is null || !Regex.IsMatch(revision, @"\A[0-9a-fA-F]{40,64}\z")))
            throw new ArgumentException("An exact committed source revision is required.");
        // Version.TryParse needs two to four numeric parts, so "2.3" passes while "2" or "v2.3"
        // fails.
        if (change.Stage == ImprovementStage.Released && !Version.TryParse(version, out _))
            throw new ArgumentException("An exact released app version is required.");
        // Each move to Released, including a repeat, must name at least one platform lane.
        if (change.Stage == ImprovementStage.Released
            && (change.ReleasedPlatforms is not { Count: > 0 }))
            throw new ArgumentException("Identify the platform lanes actually published.");

        // The claim is dropped on Validated, Released and NeedsInformation, and new platforms are
        // unioned with the stored ones using ordinal comparison, so "iOS" and "ios" are kept as
        // two separate entries.
        return ticket with
        {
            Stage = change.Stage,
            Revision = ticket.Revision + 1,
            Evidence = change.Evidence,
            ClaimOwner = change.Stage is ImprovementStage.Validated or ImprovementStage.Released or ImprovementStage.NeedsInformation ? null : ticket.ClaimOwner,
            ClaimExpiresAt = change.Stage is ImprovementStage.Validated or ImprovementStage.Released or ImprovementStage.NeedsInformation ? null : ticket.ClaimExpiresAt,
            ChangeRevision = revision,
            ReleasedVersion = version,
            ReleasedPlatforms = change.ReleasedPlatforms is null
                ? ticket.ReleasedPlatforms
                : [.. (ticket.ReleasedPlatforms ?? []).Concat(change.ReleasedPlatforms).Distinct(StringComparer.Ordinal)],
            BranchName = branch,
            PullRequestUrl = pullRequest
        };
    }

    static string? ValidateBranchName(string? branch)
    {
        if (branch is null) return null;
        var trimmed = branch.Trim();
        // Dots are allowed characters, so ".." is rejected separately from the character pattern.
        if (trimmed is { Length: 0 } or { Length: > 200 } || trimmed.Contains("..", StringComparison.Ordinal) || !Regex.IsMatch(trimmed, @"\A[A-Za-z0-9._/\-]{1,200}\z"))
            throw new ArgumentException("Branch name contains invalid characters or exceeds 200 characters.");
        return trimmed;
    }

    static string? ValidatePullRequestUrl(string? pullRequestUrl)
    {
        if (pullRequestUrl is null) return null;
        var trimmed = pullRequestUrl.Trim();
        // Rejecting userinfo keeps credentials such as "user:pass@" out of the stored link.
        if (trimmed is { Length: 0 } or { Length: > 500 }
            || !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length != 0)
            throw new ArgumentException("Pull request URL must be an HTTPS URL without userinfo and at most 500 characters.");
        return trimmed;
    }

    /// <summary>Closes only after the exact released build is running.</summary>
    public static ImprovementTicket Verify(ImprovementTicket ticket, ImprovementVerification verification)
    {
        if (ticket.Revision != verification.ExpectedRevision)
            throw new InvalidOperationException("Ticket changed; reload before verifying.");
        if (ticket.Stage != ImprovementStage.Released)
            throw new InvalidOperationException("Only a released repair can be verified.");
        // The reporting platform must match a published lane exactly and case-sensitively.
        if (ticket.ReleasedPlatforms?.Contains(ticket.Report.Platform, StringComparer.Ordinal) != true)
            throw new InvalidOperationException("The repair has not been published for the originating platform.");
        // A newer installed build is accepted: released 2.3.1 with installed 2.4 passes, but
        // released "2.3.0" with installed "2.3" fails, because a missing build part compares
        // lower.
        if (!Version.TryParse(ticket.ReleasedVersion, out var released) || !Version.TryParse(verification.InstalledVersion, out var installed) || installed < released)
            throw new InvalidOperationException("The running artifact does not contain the released repair.");
        if (string.IsNullOrWhiteSpace(verification.Evidence) || verification.Evidence.Length > 4_000)
            throw new ArgumentException("Bounded verification evidence is required.");
        // A failed check returns the ticket to Reported and erases branch, link, commit, version
        // and platforms, so the repair must be reproduced and released again.
        return ticket with
        {
            Stage = verification.Passed ? ImprovementStage.Verified : ImprovementStage.Reported,
            Revision = ticket.Revision + 1,
            Evidence = verification.Evidence,
            ClaimOwner = null,
            ClaimExpiresAt = null,
            ChangeRevision = verification.Passed ? ticket.ChangeRevision : null,
            ReleasedVersion = verification.Passed ? ticket.ReleasedVersion : null,
            ReleasedPlatforms = verification.Passed ? ticket.ReleasedPlatforms : null,
            BranchName = verification.Passed ? ticket.BranchName : null,
            PullRequestUrl = verification.Passed ? ticket.PullRequestUrl : null
        };
    }

    /// <summary>Maps the repair lifecycle to the support-case status a customer is told.</summary>
    public static string SupportStatus(ImprovementStage stage) => stage switch
    {
        ImprovementStage.Reported => "New",
        ImprovementStage.NeedsInformation => "Waiting on Customer",
        ImprovementStage.Released => "Resolved",
        ImprovementStage.Verified => "Closed",
        _ => "In Progress"
    };
}
