/*
 * Applies a user's mid-turn steering request to a continual objective and returns either an
 * updated snapshot or a rejection reason with a null snapshot. Apply checks identities, replays
 * duplicate idempotency keys, requires a live turn and a matching constraint revision, and then
 * narrows the account scope or adds resource exclusions. Steering that is not a side question also
 * bumps the mission constraint version. Each accepted request is appended to the steering history
 * as a receipt, and CanUseReceiptContent later reads that history to gate tool output.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Continual;

/// <summary>
/// For a new commit, Apply passes its change flag as RestartExecution and true as Changed; an
/// idempotent replay passes the stored RestartExecution and leaves Changed false.
/// </summary>
public sealed record MissionSteeringCommit(ContinualObjectiveSnapshot? Snapshot, MissionSteeringAuthorityResult Result, bool RestartExecution = false, bool Changed = false);

public static class MissionSteeringPolicy
{
    /// <summary>
    /// Only the latest source-restricting steering entry counts: with prior revision 3, a receipt
    /// at revision 4 is usable and one at 3 is not, and a null revision on either side rejects the
    /// receipt.
    /// </summary>
    public static bool CanUseReceiptContent(ContinualObjectiveSnapshot objective, ContinualToolReceipt receipt)
    {
        var restriction = objective.SteeringHistory.LastOrDefault(s => s.RestrictsSources);
        return restriction is null || (restriction.PriorAuthorityRevision is { } prior && receipt.MissionAuthorityRevision is { } authority && authority > prior);
    }

    public static MissionSteeringCommit Apply(ContinualObjectiveSnapshot current, AgentTurnSteeringRequest request, AgentTurnSteeringRegistration registration, DateTimeOffset now)
    {
        static MissionSteeringCommit Reject(string reason) => new(null, new MissionSteeringAuthorityResult(false, reason));
        // Profile ids are compared as "D"-format GUID strings, and a registration without a
        // profile is rejected outright.
        if (registration.ProfileId is not { } trustedProfile || request.AuthorId != trustedProfile.ToString("D") || current.PartitionKey != trustedProfile.ToString("D") || request.MissionId != current.Id || registration.MissionId != current.Id || current.ConversationId != request.ConversationId || registration.ConversationId != request.ConversationId || registration.StreamTurnId != request.ExpectedTurnId)
        {
            return Reject("mission-steering-identity-mismatch");
        }
        // The digest covers the whole serialized request, so reusing an idempotency key with any
        // different field counts as a conflict.
        var requestDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request))));
        // SingleOrDefault throws if two entries match; Apply returns before appending whenever a
        // match exists.
        var existing = current.SteeringHistory.SingleOrDefault(s => s.AuthorId == request.AuthorId && s.IdempotencyKey == request.IdempotencyKey);
        if (existing is not null)
        {
            // A replay returns the unchanged snapshot with the revision recorded the first time.
            return existing.RequestDigest == requestDigest
                ? new MissionSteeringCommit(current, new MissionSteeringAuthorityResult(true, ConstraintRevision: existing.ConstraintRevision), existing.RestartExecution)
                : Reject("steering-idempotency-conflict");
        }
        // Steering is accepted only while the mission runs and the registration's durable turn is
        // still the latest turn.
        if (current.Mission is not { } mission ||
            ContinualObjectiveStateMachine.IsTerminal(current.Status) ||
            current.Status is ContinualObjectiveStatus.WaitingForInput or ContinualObjectiveStatus.Paused ||
            current.LatestTurnId != registration.DurableTurnId)
        {
            return Reject("mission-turn-ended");
        }
        // A null expected revision skips this optimistic concurrency check.
        if (request.ExpectedConstraintRevision is { } expectedRevision && expectedRevision != mission.ConstraintVersion)
        {
            return Reject("stale-constraint-revision");
        }
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey) || string.IsNullOrWhiteSpace(request.Message) || !Enum.IsDefined(request.Kind))
        {
            return Reject("invalid-steering-input");
        }
        var restriction = request.Restriction;
        // Replacing the account scope outright needs both an expected revision and an explicit
        // target list.
        if (restriction?.ReplaceAccountScope == true && (request.ExpectedConstraintRevision is null || restriction.AllowedSourceAccountIds is null))
        {
            return Reject("explicit-account-replacement-requires-revision-and-targets");
        }
        if (request.Kind == AgentSteeringKind.SideQuestion && restriction is not null)
        {
            return Reject("side-question-cannot-change-authority");
        }
        var authority = current.Authority;
        if (restriction?.AllowedSourceAccountIds is { } accounts)
        {
            if (accounts.Any(a => a == Guid.Empty))
            {
                return Reject("invalid-account-scope");
            }
            var priorAccounts = authority.EffectiveScopeValues.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Accounts are matched case-insensitively. A profile-wide scope or an explicit
            // replacement may name any account; otherwise every account must already be in scope.
            if (!restriction.ReplaceAccountScope && authority.ScopeKind != "TrustedProfileWide" && accounts.Any(a => !priorAccounts.Contains(a.ToString("D"))))
            {
                return Reject("steering-cannot-widen-account-scope");
            }
            authority = new(authority.Kind, authority.AuthorityId, authority.UserInitiated, authority.Unattended, "SelectedAccounts", accounts.Distinct().Select(a => a.ToString("D")).ToArray()) { MissionResources = authority.MissionResources };
        }
        // A message alone, or a time zone alone, does not count as a change.
        var changed = restriction is not null && (restriction.AllowedSourceAccountIds is not null || restriction.ResourceExclusions.Count > 0 || restriction.ReminderDueAtUtc is not null || restriction.ReminderDueDate is not null || restriction.AdditionalConstraints.Count > 0);
        if (restriction?.ResourceExclusions.Count > 0 && authority.MissionResources is null)
        {
            return Reject("mission-resource-authority-unavailable");
        }
        // The resource revision is incremented on any change, even one that adds no exclusions,
        // and each new exclusion is tagged with its author and key.
        if (changed && authority.MissionResources is { } missionAuthority)
        {
            if (restriction!.ResourceExclusions.Any(e => string.IsNullOrWhiteSpace(e.Resource.Identity) || !Enum.IsDefined(e.Resource.Kind) || e.Effects == MissionEffect.None))
            {
                return Reject("invalid-resource-exclusion");
            }
            var exclusions = missionAuthority.Exclusions.Concat(restriction.ResourceExclusions.Select(e => e with { Provenance = "user-steering:" + request.AuthorId + ":" + request.IdempotencyKey, Explicit = true })).Distinct();
            authority = authority with { MissionResources = missionAuthority with { Revision = missionAuthority.Revision + 1, Exclusions = exclusions.ToArray() } };
        }
        if (request.Kind != AgentSteeringKind.SideQuestion)
        {
            // A new due date with no due time clears the stored due time; a due time alone keeps
            // the stored date.
            mission = mission with
            {
                ConstraintVersion = mission.ConstraintVersion + 1,
                Constraints = (mission.Constraints.Concat(restriction?.AdditionalConstraints ?? Array.Empty<string>())).Distinct(StringComparer.Ordinal).ToArray(),
                ReminderDueAtUtc = restriction?.ReminderDueAtUtc ?? (restriction?.ReminderDueDate == null ? mission.ReminderDueAtUtc : null),
                ReminderDueDate = restriction?.ReminderDueDate ?? mission.ReminderDueDate,
                ReminderTimeZoneId = restriction?.ReminderTimeZoneId ?? mission.ReminderTimeZoneId,
            };
        }
        // The sequence is the history count plus one. PriorAuthorityRevision is read before the
        // increment, so if steering moves the revision from 3 to 4, the receipt stores 3 and only
        // tool receipts at revision 4 or later pass CanUseReceiptContent.
        var receipt = new MissionSteeringReceipt(request.AuthorId, request.IdempotencyKey, requestDigest, mission.ConstraintVersion, current.SteeringHistory.Count + 1L, now, request.Message, changed, restriction?.AllowedSourceAccountIds is not null || restriction?.ResourceExclusions.Count > 0)
        {
            Kind = request.Kind,
            PriorReceiptSequence = current.LastEventSequence,
            PriorAuthorityRevision = current.Authority.MissionResources?.Revision,
            Request = request,
        };
        // A change schedules an immediate retry and clears the last output and failure; a
        // source-restricting receipt drops the checkpoint. Side questions keep the feedback and
        // pending-verification flag, while other kinds clear the flag and use the message as
        // feedback.
        return new MissionSteeringCommit(current with { Authority = authority, Mission = mission, SteeringHistory = [.. current.SteeringHistory, receipt], UpdatedAtUtc = now, Status = changed ? ContinualObjectiveStatus.RetryScheduled : current.Status, NextAttemptAtUtc = changed ? now : current.NextAttemptAtUtc, VerificationCandidatePending = request.Kind == AgentSteeringKind.SideQuestion && current.VerificationCandidatePending, LastOutput = changed ? null : current.LastOutput, LastFailure = changed ? null : current.LastFailure, ContinuationFeedback = request.Kind == AgentSteeringKind.SideQuestion ? current.ContinuationFeedback : request.Message, Checkpoint = receipt.RestrictsSources ? null : current.Checkpoint }, new MissionSteeringAuthorityResult(true, ConstraintRevision: mission.ConstraintVersion), changed, true);
    }
}
