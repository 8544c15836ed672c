/*
 * Keeps a per-scope, versioned learning history for an agent routine and enforces its rules. A
 * practice is first staged as a candidate. It is then adopted only against an accepted, verified
 * host procedure revision, and a superseded revision can later be restored; the active revision
 * can be rendered into a prompt section. Stage, Adopt and Revert never mutate their input: each
 * validates the context and scope keys, builds a copy with Version plus one and exactly one
 * appended revision, and passes old and new through ValidateTransition before returning. Earlier
 * revisions are append-only, and only their State may change, along Staged to Adopted or Rejected,
 * or Active to Superseded. Every fingerprint must be a 64-digit hex SHA-256 string, and receipts
 * are tied to safety through SafetyFingerprint, a hash over the four safety parts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Agent.Procedures;

namespace SydeTor.Agent.Learning;

/// <summary>Policy shared by every durable learning writer.</summary>
public static partial class AgentRoutineLearningPolicy
{
    /// <summary>
    /// Built once from the generated pattern below; because the pattern ignores case, upper-case
    /// hex digits also pass RequireHash and the evidence-hash check.
    /// </summary>
    private static readonly Regex Sha256 = Sha256Pattern();

    /// <summary>
    /// Throws ArgumentException, not the conflict exception, when the profile, agent or task id is
    /// blank or any required fingerprint is not hash-shaped.
    /// </summary>
    public static void ValidateContext(AgentRoutineLearningContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(context.Key.ProfileId)
            || string.IsNullOrWhiteSpace(context.Key.AgentId)
            || string.IsNullOrWhiteSpace(context.Key.TaskId))
        {
            throw new ArgumentException("Learning scope must be fully host-bound.", nameof(context));
        }
        RequireHash(context.BindingFingerprint, nameof(context.BindingFingerprint));
        RequireHash(context.ToolFingerprint, nameof(context.ToolFingerprint));
        RequireHash(context.PreconditionsFingerprint, nameof(context.PreconditionsFingerprint));
        // The route fingerprint is optional; it is checked only when present and is not compared
        // anywhere else in this class.
        if (context.ProfileRouteFingerprint is not null)
        {
            RequireHash(context.ProfileRouteFingerprint, nameof(context.ProfileRouteFingerprint));
        }
        ValidateSafety(context.Safety);
    }

    /// <summary>
    /// Checks only that each of the four safety parts is hash-shaped; no combination of them is
    /// checked here.
    /// </summary>
    public static void ValidateSafety(AgentRoutineSafetyFingerprint safety)
    {
        ArgumentNullException.ThrowIfNull(safety);
        RequireHash(safety.Authority, nameof(safety.Authority));
        RequireHash(safety.Privacy, nameof(safety.Privacy));
        RequireHash(safety.Delivery, nameof(safety.Delivery));
        RequireHash(safety.NoSend, nameof(safety.NoSend));
    }

    /// <summary>
    /// Joins a fixed "agent-routine-safety-v1" tag and the four lowercased parts with newlines,
    /// hashes the UTF-8 bytes and returns 64 lowercase hex digits. Lowercasing lets an upper-case
    /// and a lower-case spelling of the same part give one result. Order matters: swapping the
    /// Privacy and Delivery values gives a different fingerprint.
    /// </summary>
    public static string SafetyFingerprint(AgentRoutineSafetyFingerprint safety)
    {
        ValidateSafety(safety);
        byte[] material = Encoding.UTF8.GetBytes(string.Join(
            '\n',
            [
                "agent-routine-safety-v1",
                safety.Authority.ToLowerInvariant(),
                safety.Privacy.ToLowerInvariant(),
                safety.Delivery.ToLowerInvariant(),
                safety.NoSend.ToLowerInvariant(),
            ]));
        return Convert.ToHexStringLower(SHA256.HashData(material));
    }

    /// <summary>
    /// Returns either the input history unchanged, when an equivalent candidate is already staged
    /// or already active with current proof, or a copy with one new staged candidate. A null
    /// current starts from an empty version-0 history, so the first write yields version 1.
    /// </summary>
    public static AgentRoutineLearningHistory Stage(
        AgentRoutineLearningHistory? current,
        AgentRoutineLearningContext context,
        AgentLearnedPractice practice,
        DateTimeOffset now,
        AgentProcedureHistory? procedureHistory = null)
    {
        ValidateContext(context);
        ArgumentNullException.ThrowIfNull(practice);
        // Normalize must reproduce a value equal to the given practice, so callers have to pass an
        // already normalized practice; this method does not normalize it for them.
        if (AgentLearnedInstructionPolicy.Normalize(practice.Kind, practice.Trigger, practice.Procedure, practice.Reason) != practice)
        {
            throw new AgentRoutineLearningConflictException(
                "Candidate practice was not normalized by the shared policy.");
        }

        // The fresh history is non-null, so ValidateTransition checks it on its general path with
        // zero prior revisions: the candidate must then have sequence 1 and no parent.
        AgentRoutineLearningHistory history = current ?? new AgentRoutineLearningHistory(
            context.Key,
            0L,
            null,
            []);
        EnsureKey(context.Key, history.Key);
        if (procedureHistory is not null)
        {
            EnsureKey(context.Key, procedureHistory.Key);
        }
        ValidateHistory(history);

        // Deduplicates by ContentKey. A staged match counts only if it still hangs off the current
        // active head under identical fingerprints. An active match counts only with current
        // accepted proof, so when procedureHistory is null the active case never matches and a
        // fresh candidate is staged.
        AgentRoutineLearningRevision? existing = history.Revisions.LastOrDefault(item =>
            item.Practice.ContentKey == practice.ContentKey
            && ((item.State == AgentRoutineLearningRevisionState.Staged
                    && item.ParentRevisionId == history.ActiveRevisionId
                    && MatchesContext(item, context))
                || (item.State == AgentRoutineLearningRevisionState.Active
                    && item.Id == history.ActiveRevisionId
                    && HasCurrentAcceptedProof(item, procedureHistory, context))));
        if (existing is not null)
        {
            // The same instance comes back with its version unchanged, so no new revision or
            // version is produced.
            return history;
        }

        // Any earlier staged candidate is marked Rejected rather than removed. This keeps the
        // history append-only and leaves at most one Staged entry, as ValidateHistory requires.
        List<AgentRoutineLearningRevision> revisions = history.Revisions
            .Select(item => item.State == AgentRoutineLearningRevisionState.Staged
                ? item with { State = AgentRoutineLearningRevisionState.Rejected }
                : item)
            .ToList();
        // Sequence is count plus one because the list still holds every prior revision. For
        // example, with 3 revisions the candidate gets 4. The parent is the current head, which
        // may be null. The trailing nulls leave proof and provenance empty, as a staged candidate
        // carries none.
        AgentRoutineLearningRevision candidate = new(
            Guid.NewGuid(),
            history.ActiveRevisionId,
            revisions.Count + 1,
            practice,
            context.BindingFingerprint,
            context.ToolFingerprint,
            context.PreconditionsFingerprint,
            context.Safety,
            now,
            AgentRoutineLearningRevisionState.Staged,
            null,
            null,
            null,
            null,
            null);
        AgentRoutineLearningHistory replacement = history with
        {
            Version = history.Version + 1L,
            Revisions = [.. revisions, candidate],
        };
        // Checks the result against the same transition rules a stored write must meet; any
        // inconsistency throws instead of returning.
        ValidateTransition(history, history.Version, replacement);
        return replacement;
    }

    /// <summary>
    /// Promotes a staged candidate. The staged entry becomes Adopted, the previous active becomes
    /// Superseded, and a new Active copy is appended that carries the accepted procedure receipt.
    /// </summary>
    public static AgentRoutineLearningHistory Adopt(
        AgentRoutineLearningHistory current,
        Guid candidateId,
        AgentRoutineLearningContext context,
        AgentProcedureHistory procedureHistory,
        DateTimeOffset now)
    {
        ValidateContext(context);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(procedureHistory);
        EnsureKey(context.Key, current.Key);
        EnsureKey(context.Key, procedureHistory.Key);
        ValidateHistory(current);

        // ValidateHistory has already ensured distinct ids, so at most one revision can match
        // here.
        AgentRoutineLearningRevision candidate = current.Revisions.SingleOrDefault(item =>
                item.Id == candidateId && item.State == AgentRoutineLearningRevisionState.Staged)
            ?? throw new AgentRoutineLearningConflictException("Staged learning candidate was not found.");

        // If another adoption changed the head after staging, the parent no longer equals
        // ActiveRevisionId and the stale candidate is refused.
        if (candidate.ParentRevisionId != current.ActiveRevisionId
            || candidate.BindingFingerprint != context.BindingFingerprint
            || candidate.ToolFingerprint != context.ToolFingerprint
            || candidate.PreconditionsFingerprint != context.PreconditionsFingerprint
            || candidate.Safety != context.Safety)
        {
            throw new AgentRoutineLearningConflictException(
                "Learning candidate parent, preconditions, or safety boundary changed.");
        }

        // When the procedure history has no active id, no revision matches and acceptedProcedure
        // is null, which the next check rejects.
        AgentProcedureRevision? acceptedProcedure = procedureHistory.Revisions.SingleOrDefault(item =>
            item.Id == procedureHistory.ActiveRevisionId);
        // The procedure receipt must be complete and bound to this context. Its safety part is
        // compared through the derived SafetyFingerprint, not the raw safety record.
        if (procedureHistory.Version <= 0
            || procedureHistory.ActiveRevisionId is null
            || acceptedProcedure?.State != AgentProcedureRevisionState.Active
            || acceptedProcedure.Verification is null
            || acceptedProcedure.BindingFingerprint != context.BindingFingerprint
            || acceptedProcedure.ToolFingerprint != context.ToolFingerprint
            || string.IsNullOrWhiteSpace(acceptedProcedure.Verification.VerifierId)
            || string.IsNullOrWhiteSpace(acceptedProcedure.Verification.EvidenceHash)
            || acceptedProcedure.Verification.VerifiedAt == default
            || acceptedProcedure.Verification.PreconditionsFingerprint != context.PreconditionsFingerprint
            || acceptedProcedure.Verification.SafetyFingerprint != SafetyFingerprint(context.Safety))
        {
            throw new AgentRoutineLearningConflictException(
                "No matching accepted host procedure receipt is available.");
        }

        // A copy of the list, so the input history is left untouched.
        List<AgentRoutineLearningRevision> revisions = [.. current.Revisions];
        int candidateIndex = revisions.FindIndex(item => item.Id == candidate.Id);
        revisions[candidateIndex] = candidate with { State = AgentRoutineLearningRevisionState.Adopted };
        // The previous head is always found here, because ValidateActivePointer confirmed that the
        // pointer names one Active revision.
        if (current.ActiveRevisionId is { } previousId)
        {
            int previousIndex = revisions.FindIndex(item => item.Id == previousId);
            revisions[previousIndex] = revisions[previousIndex] with
            {
                State = AgentRoutineLearningRevisionState.Superseded,
            };
        }
        // The active revision is a new entry with a new id, not the staged one re-stated. The
        // staged entry may change only its State, and ValidateTransition compares it field by
        // field with this copy. Its parent equals the candidate's parent, checked above, and its
        // sequence follows the list, which by then holds every prior revision.
        AgentRoutineLearningRevision active = candidate with
        {
            Id = Guid.NewGuid(),
            ParentRevisionId = current.ActiveRevisionId,
            Sequence = revisions.Count + 1,
            State = AgentRoutineLearningRevisionState.Active,
            CandidateRevisionId = candidate.Id,
            AcceptedProcedureRevisionId = acceptedProcedure.Id,
            AcceptedProcedureHistoryVersion = procedureHistory.Version,
            Verification = acceptedProcedure.Verification,
            CreatedAtUtc = now,
        };
        revisions.Add(active);
        AgentRoutineLearningHistory replacement = current with
        {
            Version = current.Version + 1L,
            ActiveRevisionId = active.Id,
            Revisions = revisions,
        };
        ValidateTransition(current, current.Version, replacement);
        return replacement;
    }

    /// <summary>
    /// Restores a Superseded revision as a new Active child of the current head and supersedes the
    /// current head. Both revisions must match the context. The target's recorded procedure
    /// revision and version must equal the procedure history's current head and version, so any
    /// later procedure write blocks reverting to it.
    /// </summary>
    public static AgentRoutineLearningHistory Revert(
        AgentRoutineLearningHistory current,
        Guid targetRevisionId,
        AgentRoutineLearningContext context,
        AgentProcedureHistory procedureHistory,
        DateTimeOffset now)
    {
        ValidateContext(context);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(procedureHistory);
        EnsureKey(context.Key, current.Key);
        EnsureKey(context.Key, procedureHistory.Key);
        ValidateHistory(current);

        if (current.ActiveRevisionId is not { } activeId || targetRevisionId == activeId)
        {
            throw new AgentRoutineLearningConflictException(
                "A distinct active revision and rollback target are required.");
        }
        // Single cannot fail here, because ValidateHistory guaranteed exactly one revision with
        // the active id.
        AgentRoutineLearningRevision active = current.Revisions.Single(item => item.Id == activeId);
        AgentRoutineLearningRevision target = current.Revisions.SingleOrDefault(item =>
                item.Id == targetRevisionId && item.State == AgentRoutineLearningRevisionState.Superseded)
            ?? throw new AgentRoutineLearningConflictException(
                "Rollback target is not retained superseded history.");
        if (active.BindingFingerprint != context.BindingFingerprint
            || active.ToolFingerprint != context.ToolFingerprint
            || active.PreconditionsFingerprint != context.PreconditionsFingerprint
            || active.Safety != context.Safety
            || target.BindingFingerprint != context.BindingFingerprint
            || target.ToolFingerprint != context.ToolFingerprint
            || target.PreconditionsFingerprint != context.PreconditionsFingerprint
            || target.Safety != context.Safety)
        {
            throw new AgentRoutineLearningConflictException(
                "Rollback is not valid under the current procedure and safety fingerprints.");
        }
        AgentProcedureRevision? activeProcedure = procedureHistory.Revisions.SingleOrDefault(item =>
            item.Id == procedureHistory.ActiveRevisionId);
        // The receipt comparison requires the procedure head's verification to equal the one
        // stored on the target, not just any valid receipt.
        if (target.AcceptedProcedureRevisionId != procedureHistory.ActiveRevisionId
            || target.AcceptedProcedureHistoryVersion != procedureHistory.Version
            || activeProcedure?.State != AgentProcedureRevisionState.Active
            || activeProcedure.Verification is null
            || activeProcedure.Verification != target.Verification
            || activeProcedure.Verification.PreconditionsFingerprint != context.PreconditionsFingerprint
            || activeProcedure.Verification.SafetyFingerprint != SafetyFingerprint(context.Safety))
        {
            throw new AgentRoutineLearningConflictException(
                "Rollback target no longer has its accepted procedure receipt at the active head.");
        }

        List<AgentRoutineLearningRevision> revisions = [.. current.Revisions];
        revisions[revisions.FindIndex(item => item.Id == activeId)] = active with
        {
            State = AgentRoutineLearningRevisionState.Superseded,
        };
        // The restored copy keeps the target's practice, fingerprints, candidate id, accepted
        // procedure ids and verification, which ValidateTransition requires to be identical.
        // RevertsRevisionId records which entry it restores, and the target itself stays
        // Superseded.
        AgentRoutineLearningRevision restored = target with
        {
            Id = Guid.NewGuid(),
            ParentRevisionId = activeId,
            Sequence = revisions.Count + 1,
            State = AgentRoutineLearningRevisionState.Active,
            CreatedAtUtc = now,
            RevertsRevisionId = target.Id,
        };
        revisions.Add(restored);
        AgentRoutineLearningHistory replacement = current with
        {
            Version = current.Version + 1L,
            ActiveRevisionId = restored.Id,
            Revisions = revisions,
        };
        ValidateTransition(current, current.Version, replacement);
        return replacement;
    }

    /// <summary>
    /// The context is always validated. Missing histories, no active head, or an active revision
    /// without current proof each give an empty string instead of throwing.
    /// </summary>
    public static string RenderCurrent(
        AgentRoutineLearningHistory? history,
        AgentProcedureHistory? procedureHistory,
        AgentRoutineLearningContext context)
    {
        ValidateContext(context);
        if (history is null
            || procedureHistory is null
            || history.ActiveRevisionId is not { } activeId)
        {
            return string.Empty;
        }

        // History validation and key checks run only after the null checks, so a null history
        // never reaches them.
        ValidateHistory(history);
        EnsureKey(context.Key, history.Key);
        EnsureKey(context.Key, procedureHistory.Key);
        AgentRoutineLearningRevision? active = history.Revisions.SingleOrDefault(item =>
            item.Id == activeId && item.State == AgentRoutineLearningRevisionState.Active);
        if (active is null || !HasCurrentAcceptedProof(active, procedureHistory, context))
        {
            return string.Empty;
        }
        // The view gets the active sequence, a tag made of "routine:" and the id in "N" format (32
        // hex digits with no hyphens), and the practice kind; its other fields are empty or null.
        var view = new AgentLearnedPracticeView(
            active.Sequence,
            string.Empty,
            string.Empty,
            null,
            "routine:" + active.Id.ToString("N"),
            active.Practice.Kind);
        return AgentLearnedInstructionPolicy.RenderPromptSection([view]);
    }

    /// <summary>
    /// Gate for a compare-and-swap write: the replacement must be exactly one version past
    /// expectedVersion. For example, expected 4 requires 5. A null current is allowed only for a
    /// first write of version 1 that holds a single parentless staged candidate and no active head.
    /// </summary>
    public static void ValidateTransition(
        AgentRoutineLearningHistory? current,
        long expectedVersion,
        AgentRoutineLearningHistory replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        if (expectedVersion < 0 || replacement.Version != expectedVersion + 1)
        {
            throw new AgentRoutineLearningConflictException(
                "Learning history CAS must advance exactly one version.");
        }
        ValidateHistory(replacement);
        if (current is null)
        {
            if (expectedVersion != 0
                || replacement.Version != 1
                || replacement.ActiveRevisionId is not null
                || replacement.Revisions.Count != 1
                || replacement.Revisions[0].State != AgentRoutineLearningRevisionState.Staged
                || replacement.Revisions[0].ParentRevisionId is not null)
            {
                throw new AgentRoutineLearningConflictException(
                    "Initial learning history may contain only one staged candidate.");
            }
            return;
        }
        // From here, the stored current must still be at expectedVersion, no revision may be
        // dropped, and each prior revision must reappear unchanged apart from an allowed state
        // change.
        EnsureKey(current.Key, replacement.Key);
        ValidateHistory(current);
        if (current.Version != expectedVersion
            || replacement.Revisions.Count < current.Revisions.Count)
        {
            throw new AgentRoutineLearningConflictException(
                "Learning history changed or lost retained revisions.");
        }
        foreach (AgentRoutineLearningRevision prior in current.Revisions)
        {
            AgentRoutineLearningRevision next = replacement.Revisions.SingleOrDefault(item => item.Id == prior.Id)
                ?? throw new AgentRoutineLearningConflictException(
                    "Learning history is append-only; revisions cannot be removed.");
            // Setting prior's State to next's state and comparing the two checks every field
            // except State in one step.
            if (prior with { State = next.State } != next)
            {
                throw new AgentRoutineLearningConflictException("Existing learning revision content is immutable.");
            }
            if (prior.State != next.State
                && !AllowedStateTransition(prior.State, next.State))
            {
                throw new AgentRoutineLearningConflictException("Invalid learning revision state transition.");
            }
        }
        // Once every prior revision is accounted for and sequences match positions, the revisions
        // past the prior count are the new ones, and there must be exactly one.
        AgentRoutineLearningRevision[] appended = replacement.Revisions.Skip(current.Revisions.Count).ToArray();
        if (appended.Length != 1
            || appended[0].Sequence != current.Revisions.Count + 1
            || appended[0].Id == Guid.Empty)
        {
            throw new AgentRoutineLearningConflictException(
                "A history write must append exactly one ordered revision.");
        }
        ValidateRevision(appended[0]);
        ValidateActivePointer(replacement);
        // When the head is unchanged, the new entry must be a Staged or Rejected child of that
        // head, which is the shape Stage produces.
        if (replacement.ActiveRevisionId == current.ActiveRevisionId)
        {
            if (appended[0].State is not (AgentRoutineLearningRevisionState.Staged or AgentRoutineLearningRevisionState.Rejected)
                || appended[0].ParentRevisionId != current.ActiveRevisionId)
            {
                throw new AgentRoutineLearningConflictException(
                    "Only a staged candidate may leave the active head unchanged.");
            }
        }
        else if (appended[0].State == AgentRoutineLearningRevisionState.Active)
        {
            if (replacement.ActiveRevisionId != appended[0].Id
                || appended[0].ParentRevisionId != current.ActiveRevisionId
                || appended[0].Verification is null
                || appended[0].AcceptedProcedureRevisionId is null
                || appended[0].AcceptedProcedureHistoryVersion is null)
            {
                throw new AgentRoutineLearningConflictException(
                    "Active learning requires a child revision and accepted host proof.");
            }
            // Rollback: the target must have been Superseded before this write, and every content
            // and receipt field must equal the restored copy's.
            if (appended[0].RevertsRevisionId is { } rollbackId)
            {
                AgentRoutineLearningRevision? target = current.Revisions.SingleOrDefault(item =>
                    item.Id == rollbackId
                    && item.State == AgentRoutineLearningRevisionState.Superseded);
                if (target is null
                    || target.Practice != appended[0].Practice
                    || target.BindingFingerprint != appended[0].BindingFingerprint
                    || target.ToolFingerprint != appended[0].ToolFingerprint
                    || target.PreconditionsFingerprint != appended[0].PreconditionsFingerprint
                    || target.Safety != appended[0].Safety
                    || target.AcceptedProcedureRevisionId != appended[0].AcceptedProcedureRevisionId
                    || target.AcceptedProcedureHistoryVersion != appended[0].AcceptedProcedureHistoryVersion
                    || target.CandidateRevisionId != appended[0].CandidateRevisionId
                    || target.Verification != appended[0].Verification)
                {
                    throw new AgentRoutineLearningConflictException(
                        "Rollback must restore an unchanged retained revision with its original receipt.");
                }
            }
            else if (appended[0].CandidateRevisionId is { } candidateId)
            {
                AgentRoutineLearningRevision? previous = current.Revisions.SingleOrDefault(item =>
                    item.Id == candidateId && item.State == AgentRoutineLearningRevisionState.Staged);
                AgentRoutineLearningRevision? adopted = replacement.Revisions.SingleOrDefault(item =>
                    item.Id == candidateId && item.State == AgentRoutineLearningRevisionState.Adopted);
                if (appended[0].RevertsRevisionId is not null
                    || previous is null
                    || adopted is null
                    || previous.ParentRevisionId != current.ActiveRevisionId
                    || previous.Practice != appended[0].Practice
                    || previous.BindingFingerprint != appended[0].BindingFingerprint
                    || previous.ToolFingerprint != appended[0].ToolFingerprint
                    || previous.PreconditionsFingerprint != appended[0].PreconditionsFingerprint
                    || previous.Safety != appended[0].Safety
                    || adopted with { State = previous.State } != previous)
                {
                    throw new AgentRoutineLearningConflictException(
                        "Adoption must activate exactly the staged behavior under the same fingerprints.");
                }
            }
            else
            {
                throw new AgentRoutineLearningConflictException(
                    "An active revision must retain adoption or rollback provenance.");
            }
        }
        else
        {
            throw new AgentRoutineLearningConflictException(
                "A learning write cannot clear or redirect the active head without a verified child.");
        }
    }

    /// <summary>
    /// Checks a single revision: a non-empty id, a positive sequence, a defined state, a normalized
    /// practice and hash-shaped fingerprints. Only Active revisions must carry proof, with a
    /// positive accepted version. Any revision that does carry a receipt must have a verifier, a
    /// timestamp and a hash-shaped evidence hash.
    /// </summary>
    private static void ValidateRevision(AgentRoutineLearningRevision revision)
    {
        if (revision.Id == Guid.Empty
            || revision.Sequence <= 0
            || !Enum.IsDefined(revision.State))
        {
            throw new AgentRoutineLearningConflictException("Learning revision identity is invalid.");
        }
        ArgumentNullException.ThrowIfNull(revision.Practice);
        if (AgentLearnedInstructionPolicy.Normalize(
                revision.Practice.Kind,
                revision.Practice.Trigger,
                revision.Practice.Procedure,
                revision.Practice.Reason) != revision.Practice)
        {
            throw new AgentRoutineLearningConflictException("Stored practice was not normalized.");
        }
        RequireHash(revision.BindingFingerprint, nameof(revision.BindingFingerprint));
        RequireHash(revision.ToolFingerprint, nameof(revision.ToolFingerprint));
        RequireHash(revision.PreconditionsFingerprint, nameof(revision.PreconditionsFingerprint));
        ValidateSafety(revision.Safety);
        if (revision.State == AgentRoutineLearningRevisionState.Active
            && (revision.Verification is null
                || revision.AcceptedProcedureRevisionId is null
                || revision.AcceptedProcedureHistoryVersion is null
                || revision.AcceptedProcedureHistoryVersion <= 0
                || revision.AcceptedProcedureRevisionId == Guid.Empty
                || revision.Verification.PreconditionsFingerprint is null
                || revision.Verification.SafetyFingerprint is null))
        {
            throw new AgentRoutineLearningConflictException(
                "An active learned practice requires durable host procedure proof.");
        }
        if (revision.Verification is { } proof)
        {
            if (string.IsNullOrWhiteSpace(proof.VerifierId)
                || proof.VerifiedAt == default)
            {
                throw new AgentRoutineLearningConflictException(
                    "A stored procedure proof receipt is incomplete.");
            }
            if (proof.EvidenceHash is null || !Sha256.IsMatch(proof.EvidenceHash))
            {
                throw new AgentRoutineLearningConflictException(
                    "A stored procedure proof must include a SHA-256 evidence hash.");
            }
            if (proof.PreconditionsFingerprint is not null)
            {
                RequireHash(proof.PreconditionsFingerprint, nameof(proof.PreconditionsFingerprint));
            }
            if (proof.SafetyFingerprint is not null)
            {
                RequireHash(proof.SafetyFingerprint, nameof(proof.SafetyFingerprint));
            }
        }
    }

    /// <summary>
    /// A stored history is valid when it is bound to a full scope, its revisions are each valid,
    /// numbered 1..n in order with distinct ids, every parent is an earlier revision, at most one
    /// candidate is staged, and the active pointer names its one Active revision.
    /// </summary>
    private static void ValidateHistory(AgentRoutineLearningHistory history)
    {
        // A version-0 history must be empty, which is the state Stage creates for a missing
        // history.
        ArgumentNullException.ThrowIfNull(history);
        if (history.Key is null
            || string.IsNullOrWhiteSpace(history.Key.ProfileId)
            || string.IsNullOrWhiteSpace(history.Key.AgentId)
            || string.IsNullOrWhiteSpace(history.Key.TaskId)
            || history.Version < 0
            || history.Revisions is null
            || (history.Version == 0 && history.Revisions.Count != 0))
        {
            throw new AgentRoutineLearningConflictException("Learning history is malformed.");
        }
        var seen = new HashSet<Guid>();
        for (var index = 0; index < history.Revisions.Count; index++)
        {
            AgentRoutineLearningRevision revision = history.Revisions[index]
                ?? throw new AgentRoutineLearningConflictException("Learning history is malformed.");
            ValidateRevision(revision);
            // Positions 0, 1 and 2 must hold sequences 1, 2 and 3. A parent must already be in
            // seen, so it is an earlier revision. Add returns false on a duplicate id.
            if (revision.Sequence != index + 1
                || (revision.ParentRevisionId is { } parent && !seen.Contains(parent))
                || !seen.Add(revision.Id))
            {
                throw new AgentRoutineLearningConflictException("Learning history order or lineage is invalid.");
            }
        }
        if (history.Revisions.Count(item => item.State == AgentRoutineLearningRevisionState.Staged) > 1)
        {
            throw new AgentRoutineLearningConflictException("Learning history holds more than one staged candidate.");
        }
        ValidateActivePointer(history);
    }

    /// <summary>
    /// A null pointer requires no Active revision; otherwise exactly one must be Active and it must
    /// be the one the pointer names.
    /// </summary>
    private static void ValidateActivePointer(AgentRoutineLearningHistory history)
    {
        AgentRoutineLearningRevision[] active = history.Revisions
            .Where(item => item.State == AgentRoutineLearningRevisionState.Active)
            .ToArray();
        if (history.ActiveRevisionId is null
            ? active.Length != 0
            : active.Length != 1 || active[0].Id != history.ActiveRevisionId)
        {
            throw new AgentRoutineLearningConflictException("Learning active head is inconsistent.");
        }
    }

    /// <summary>
    /// Only three changes are allowed. Adopted, Rejected and Superseded entries cannot change
    /// further, which is why Revert appends a new copy instead of reviving its target.
    /// </summary>
    private static bool AllowedStateTransition(
        AgentRoutineLearningRevisionState oldState,
        AgentRoutineLearningRevisionState newState)
    {
        return (oldState, newState) switch
        {
            (AgentRoutineLearningRevisionState.Staged, AgentRoutineLearningRevisionState.Adopted)
            or (AgentRoutineLearningRevisionState.Staged, AgentRoutineLearningRevisionState.Rejected)
            or (AgentRoutineLearningRevisionState.Active, AgentRoutineLearningRevisionState.Superseded) => true,
            _ => false,
        };
    }

    /// <summary>
    /// Compares whole keys with the conflict exception, so mismatched profile, agent or task ids
    /// are treated as a write conflict.
    /// </summary>
    private static void EnsureKey(AgentProcedureKey expected, AgentProcedureKey actual)
    {
        if (expected != actual)
        {
            throw new AgentRoutineLearningConflictException(
                "Learning scope does not match the host-bound profile, agent, and task.");
        }
    }

    /// <summary>
    /// Compares the binding, tool, preconditions and safety values stored on the revision; the
    /// route fingerprint takes no part.
    /// </summary>
    private static bool MatchesContext(AgentRoutineLearningRevision item, AgentRoutineLearningContext context)
    {
        return item.BindingFingerprint == context.BindingFingerprint
            && item.ToolFingerprint == context.ToolFingerprint
            && item.PreconditionsFingerprint == context.PreconditionsFingerprint
            && item.Safety == context.Safety;
    }

    /// <summary>
    /// True only when the revision was accepted against the procedure history as it stands now: the
    /// same version and head id, an identical receipt, and receipt and procedure fingerprints that
    /// match the context. Any later procedure write changes Version, which makes this false, so
    /// RenderCurrent then yields nothing and Stage stops treating the active practice as a
    /// duplicate.
    /// </summary>
    private static bool HasCurrentAcceptedProof(
        AgentRoutineLearningRevision active,
        AgentProcedureHistory? procedureHistory,
        AgentRoutineLearningContext context)
    {
        if (procedureHistory is null
            || active.State != AgentRoutineLearningRevisionState.Active
            || !MatchesContext(active, context)
            || active.Verification is null
            || active.AcceptedProcedureRevisionId is null
            || active.AcceptedProcedureHistoryVersion != procedureHistory.Version
            || active.AcceptedProcedureRevisionId != procedureHistory.ActiveRevisionId)
        {
            return false;
        }
        AgentProcedureRevision? accepted = procedureHistory.Revisions.SingleOrDefault(item =>
            item.Id == procedureHistory.ActiveRevisionId);
        return accepted?.State == AgentProcedureRevisionState.Active
            && accepted.Verification is not null
            && accepted.Verification == active.Verification
            && accepted.Verification.PreconditionsFingerprint == context.PreconditionsFingerprint
            && accepted.Verification.SafetyFingerprint == SafetyFingerprint(context.Safety)
            && accepted.BindingFingerprint == context.BindingFingerprint
            && accepted.ToolFingerprint == context.ToolFingerprint;
    }

    /// <summary>
    /// A null or non-matching value throws ArgumentException naming the field; the value itself is
    /// not put in the message.
    /// </summary>
    private static void RequireHash(string value, string field)
    {
        if (value is null || !Sha256.IsMatch(value))
        {
            throw new ArgumentException(
                field + " must be a SHA-256 fingerprint; raw values are not accepted.", field);
        }
    }

    /// <summary>
    /// Anchored to the whole string, so exactly 64 hex digits are accepted; IgnoreCase also lets A
    /// to F through.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Sha256Pattern();
}
