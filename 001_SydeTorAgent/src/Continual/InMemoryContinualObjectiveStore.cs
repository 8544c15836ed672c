/*
 * Keeps continual objectives in memory, indexed both by id and by a trimmed partition, surface and
 * idempotency-key identity, with one lock around every compound read or write. A caller creates or
 * joins an objective, lists due ones, and claims one with a version check that issues a random
 * lease token and bumps the version. While the lease is unexpired, the token holder can heartbeat,
 * upsert tool receipts, record progress, save a verification candidate or apply a transition.
 * Stopping is guarded by version instead of token. SnapshotAll and Restore carry the whole
 * inventory across store instances.
 */
using System.Collections.Concurrent;
using System.IO;

namespace SydeTor.Agent.Continual;

/// <summary>Deterministic store for tests and single-process integration. Do not use for production durability.</summary>
public sealed class InMemoryContinualObjectiveStore(System.TimeProvider? timeProvider = null) : IContinualObjectiveStore
{
    /// <summary>
    /// Used only by the token-guarded writes (receipts, progress, transitions, candidates) to check
    /// lease expiry; every other method judges time by the nowUtc the caller passes.
    /// </summary>
    private readonly System.TimeProvider _time = timeProvider ?? System.TimeProvider.System;
    /// <summary>
    /// Both capability flags are fixed to true: candidates are kept through
    /// SaveVerificationCandidateAsync and RetainVerificationCandidate, and settled work can
    /// continue through ContinueSettledWork.
    /// </summary>
    public bool SupportsRetainedVerificationCandidates => true;
    public bool SupportsRemainingWorkContinuation => true;
    /// <summary>
    /// Serializes multi-step work across both maps; _identity is a plain Dictionary, so outside
    /// Restore it is only touched under this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Guid, ContinualObjectiveSnapshot> _rows = new();
    /// <summary>
    /// Maps each trimmed identity to its objective id; it gets an entry whenever _rows gets a new
    /// row, so the two maps stay one-to-one.
    /// </summary>
    private readonly Dictionary<ObjectiveIdentity, Guid> _identity = [];

    /// <summary>Returns every objective in one coherent inventory snapshot.</summary>
    public IReadOnlyList<ContinualObjectiveSnapshot> SnapshotAll()
    {
        // Sorting by creation time and then by id gives equal timestamps a stable order, so
        // repeated snapshots of an unchanged store list rows identically.
        lock (_gate) return _rows.Values.OrderBy(row => row.CreatedAtUtc).ThenBy(row => row.Id).ToArray();
    }
    /// <summary>Restores a previously captured objective inventory as a fresh store.</summary>
    public static InMemoryContinualObjectiveStore Restore(
        IEnumerable<ContinualObjectiveSnapshot> snapshots, System.TimeProvider? timeProvider = null)
    {
        InMemoryContinualObjectiveStore store = new(timeProvider);
        foreach (ContinualObjectiveSnapshot snapshot in snapshots)
        {
            // The identity key is trimmed, but the snapshot itself is stored exactly as given.
            ObjectiveIdentity identity = new(snapshot.PartitionKey.Trim(), snapshot.Surface.Trim(), snapshot.IdempotencyKey.Trim());
            // Any bad or duplicate row throws before the store is returned, so a half-restored
            // store never escapes. The two TryAdd calls catch a repeated id and a repeated
            // identity respectively.
            if (snapshot.Id == Guid.Empty || string.IsNullOrWhiteSpace(snapshot.ConversationId)
                || string.IsNullOrWhiteSpace(snapshot.ExecutorKey) || snapshot.Version < 0
                || !store._rows.TryAdd(snapshot.Id, snapshot)
                || !store._identity.TryAdd(identity, snapshot.Id))
            {
                throw new InvalidDataException("The saved objective inventory contains invalid or duplicate identities.");
            }
        }
        return store;
    }
    /// <summary>
    /// Idempotent creation: a repeated start with the same trimmed identity returns the stored row
    /// instead of creating a second one.
    /// </summary>
    public Task<ContinualObjectiveSnapshot> CreateOrJoinAsync(
        ContinualObjectiveStart start, DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(start);
        ct.ThrowIfCancellationRequested();
        // Validation runs before the lock, so malformed input never contends for it.
        Validate(start);
        lock (_gate)
        {
            ObjectiveIdentity identity = ObjectiveIdentity.From(start);
            // On a join, only the conversation and executor are compared, both trimmed. Other
            // fields of the new start, such as ObjectiveText, are ignored and the original row
            // comes back unchanged.
            if (_identity.TryGetValue(identity, out Guid existingId))
            {
                ContinualObjectiveSnapshot row = _rows[existingId];
                if (!string.Equals(row.ConversationId, start.ConversationId.Trim(), StringComparison.Ordinal) ||
                    !string.Equals(row.ExecutorKey, start.ExecutorKey.Trim(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Continual objective idempotency key '{start.IdempotencyKey}' was reused for another conversation or executor.");
                }
                return Task.FromResult(row);
            }
            // A new identity may not take an id that an existing row already uses under a
            // different identity.
            if (_rows.ContainsKey(start.Id))
                throw new InvalidOperationException(
                    $"Continual objective id '{start.Id}' already exists under another trigger key.");
            // New rows start InProgress with version 0 and no lease. IsDue treats InProgress
            // without a lease as due, so the row can be claimed straight away.
            ContinualObjectiveSnapshot snapshot = new()
            {
                Id = start.Id, Surface = start.Surface.Trim(), PartitionKey = start.PartitionKey.Trim(),
                IdempotencyKey = start.IdempotencyKey.Trim(), ConversationId = start.ConversationId.Trim(),
                ExecutorKey = start.ExecutorKey.Trim(), ExecutorPayloadJson = start.ExecutorPayloadJson,
                Mission = start.Mission, Checkpoint = start.Checkpoint, InitialTurnId = start.InitialTurnId,
                LatestTurnId = start.InitialTurnId, ObjectiveText = start.ObjectiveText,
                ObjectiveSummary = start.ObjectiveSummary, Authority = start.Authority,
                Status = ContinualObjectiveStatus.InProgress, CreatedAtUtc = nowUtc, UpdatedAtUtc = nowUtc,
                LastProgressAtUtc = nowUtc, AttemptCount = 0, Provider = start.Provider,
                Model = start.Model, Version = 0
            };
            // Both maps are written inside the same lock, so no reader sees a row without its
            // identity or an identity without its row.
            _rows[start.Id] = snapshot;
            _identity[identity] = start.Id;
            return Task.FromResult(snapshot);
        }
    }

    /// <summary>
    /// Reads the concurrent dictionary directly without taking the gate and returns null when the
    /// id is unknown.
    /// </summary>
    public Task<ContinualObjectiveSnapshot?> GetAsync(Guid objectiveId, CancellationToken ct = default)
    { ct.ThrowIfCancellationRequested(); return Task.FromResult(_rows.GetValueOrDefault(objectiveId)); }

    /// <summary>
    /// Keys are compared ordinally and without trimming, while stored values were trimmed on
    /// creation, so callers must pass trimmed values. The newest row by creation time wins, with
    /// update time breaking ties.
    /// </summary>
    public Task<ContinualObjectiveSnapshot?>
        GetLatestForConversationAsync(string partitionKey, string conversationId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate) return Task.FromResult(_rows.Values
            .Where(o => string.Equals(o.PartitionKey, partitionKey, StringComparison.Ordinal)
                && string.Equals(o.ConversationId, conversationId, StringComparison.Ordinal))
            .OrderByDescending(o => o.CreatedAtUtc).ThenByDescending(o => o.UpdatedAtUtc).FirstOrDefault());
    }

    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> GetDueAsync(
        DateTimeOffset nowUtc, int take, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A take of zero or less throws instead of returning an empty list.
        if (take <= 0) throw new ArgumentOutOfRangeException(nameof(take));
        // Rows are ordered by their most relevant time: NextAttemptAtUtc, else lease expiry, else
        // last update. For example, a backing-off row due at 10:01 sorts before an expired-lease
        // row whose lease ended at 10:03.
        lock (_gate) return Task.FromResult<IReadOnlyList<ContinualObjectiveSnapshot>>(
            _rows.Values.Where(row => IsDue(row, nowUtc))
                .OrderBy(row => row.NextAttemptAtUtc ?? row.LeaseExpiresAtUtc ?? row.UpdatedAtUtc)
                .Take(take).ToArray());
    }

    /// <summary>
    /// Optimistic claim. It returns null, without throwing, when the row is missing, the version is
    /// stale, the row is not due, or another lease is still live.
    /// </summary>
    public Task<ContinualObjectiveLease?> TryClaimAsync(Guid objectiveId, long expectedVersion, string ownerId,
        DateTimeOffset nowUtc, DateTimeOffset leaseExpiresAtUtc, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(ownerId)) throw new ArgumentException("A lease owner is required.", nameof(ownerId));
        if (leaseExpiresAtUtc <= nowUtc) throw new ArgumentOutOfRangeException(nameof(leaseExpiresAtUtc));
        lock (_gate)
        {
            if (!_rows.TryGetValue(objectiveId, out ContinualObjectiveSnapshot? current) ||
                current.Version != expectedVersion || !IsDue(current, nowUtc) ||
                current.LeaseExpiresAtUtc is { } held && held > nowUtc)
            {
                return Task.FromResult<ContinualObjectiveLease?>(null);
            }
            // The "N" format gives 32 hex digits with no dashes. Incrementing the version makes
            // any other caller holding the old version fail its own claim.
            string token = Guid.NewGuid().ToString("N");
            long version = current.Version + 1;
            // Claiming forces InProgress even from BackingOff or AttentionRequired, counts one
            // more attempt and clears the scheduled retry time.
            ContinualObjectiveSnapshot next = current with
            {
                Status = ContinualObjectiveStatus.InProgress, AttemptCount = current.AttemptCount + 1,
                UpdatedAtUtc = nowUtc, NextAttemptAtUtc = null, CurrentToolName = null,
                LeaseOwner = ownerId.Trim(), LeaseToken = token, LeaseExpiresAtUtc = leaseExpiresAtUtc, Version = version
            };
            _rows[objectiveId] = next;
            return Task.FromResult<ContinualObjectiveLease?>(
                new ContinualObjectiveLease(objectiveId, next.LeaseOwner!, token, nowUtc, leaseExpiresAtUtc, version));
        }
    }

    /// <summary>
    /// Replaces the lease expiry without changing the version. It checks the lease against the
    /// caller's nowUtc, not the store clock, and the new expiry may be earlier or later than the
    /// old one.
    /// </summary>
    public Task<bool> HeartbeatAsync(Guid objectiveId, string leaseToken, DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (leaseExpiresAtUtc <= nowUtc) throw new ArgumentOutOfRangeException(nameof(leaseExpiresAtUtc));
        lock (_gate)
        {
            if (!TryGetLeased(objectiveId, leaseToken, nowUtc, out ContinualObjectiveSnapshot? row))
                return Task.FromResult(false);
            _rows[objectiveId] = row! with { LeaseExpiresAtUtc = leaseExpiresAtUtc };
            return Task.FromResult(true);
        }
    }

    public Task<bool> UpsertReceiptAsync(
        Guid objectiveId, string leaseToken, ContinualToolReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // A receipt counts as activity at its completion time, or at its start time if it has
            // not completed.
            DateTimeOffset activity = receipt.CompletedAtUtc ?? receipt.StartedAtUtc;
            // The receipt must belong to this objective, come from the live lease holder and not
            // be older than the last event. An equal sequence is accepted here, unlike
            // RecordProgressAsync. For example, with LastEventSequence 5, a receipt with sequence
            // 5 passes.
            if (receipt.ObjectiveId != objectiveId || !TryGetLeased(
                objectiveId, leaseToken, _time.GetUtcNow(), out ContinualObjectiveSnapshot? row) ||
                receipt.Sequence < row!.LastEventSequence)
                return Task.FromResult(false);
            // Copies the stored receipts so the previous snapshot's array is never mutated.
            List<ContinualToolReceipt> receipts = [.. row.Receipts];
            // Receipts are keyed by attempt plus tool call id. A later receipt for the same key
            // replaces the earlier one, but an older sequence is rejected.
            int existing = receipts.FindIndex(saved => saved.Attempt == receipt.Attempt &&
                string.Equals(saved.ToolCallId, receipt.ToolCallId, StringComparison.Ordinal));
            if (existing >= 0)
            {
                if (receipt.Sequence < receipts[existing].Sequence) return Task.FromResult(false);
                receipts[existing] = receipt;
            }
            else receipts.Add(receipt);
            // The version is not bumped here. Once HasPossibleSideEffects is true it stays true.
            // The current tool is shown only while its receipt is Started. LastFailure changes
            // only when the receipt is an error.
            _rows[objectiveId] = row with
            {
                Receipts = receipts.ToArray(),
                HasPossibleSideEffects = row.HasPossibleSideEffects ||
                    receipt.WasDispatched && ContinualSideEffects.MayAffectTaskResources(receipt.SideEffect),
                CurrentToolName = receipt.State == ContinualToolReceiptState.Started ? receipt.ToolName : null,
                LastFailure = receipt.IsError ? receipt.Result : row.LastFailure,
                UpdatedAtUtc = activity, LastProgressAtUtc = activity,
                LastEventSequence = receipt.Sequence
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Progress needs a strictly increasing sequence, so a repeated sequence number is refused.
    /// Like receipts, it leaves the version unchanged.
    /// </summary>
    public Task<bool> RecordProgressAsync(
        Guid objectiveId, string leaseToken, long sequence, string? toolName, string status, DateTimeOffset atUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!TryGetLeased(objectiveId, leaseToken, _time.GetUtcNow(), out ContinualObjectiveSnapshot? row) ||
                sequence <= row!.LastEventSequence) return Task.FromResult(false);
            _rows[objectiveId] = row with
            {
                CurrentToolName = toolName, ContinuationFeedback = status, UpdatedAtUtc = atUtc,
                LastProgressAtUtc = atUtc, LastEventSequence = sequence
            };
            return Task.FromResult(true);
        }
    }

    public Task<bool> ApplyTransitionAsync(
        Guid objectiveId, string leaseToken, ContinualObjectiveTransition transition, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transition);
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Every transition first requires the caller to hold an unexpired lease by the store
            // clock on a non-terminal row.
            if (!TryGetLeased(objectiveId, leaseToken, _time.GetUtcNow(), out ContinualObjectiveSnapshot? row))
                return Task.FromResult(false);
            // Continuing settled work is allowed only when all of these hold: there is no mission;
            // the candidate has "execution-checkpoint" provenance, needs no correction and matches
            // the current output; an expectation is supplied; the transition neither clears nor
            // retains the candidate; it stays InProgress and keeps the lease; it leaves the output
            // unchanged; and no receipt needs inspection.
            if (transition.ContinueSettledWork &&
                (row!.Mission is not null || row.VerificationCandidate?.Provenance != "execution-checkpoint"
                    || ContinualVerificationCandidatePolicy.RequiresCorrectionProvenance(
                        row.VerificationCandidate)
                    || !ContinualVerificationCandidatePolicy.Matches(row, row.LastOutput ?? string.Empty)
                    || transition.ExpectedVerificationCandidate is null || transition.ClearVerificationCandidate
                    || transition.RetainVerificationCandidate
                    || transition.Status != ContinualObjectiveStatus.InProgress
                    || transition.ReleaseLease || transition.LastOutput != row.LastOutput
                    || row.Receipts.Any(r => ContinualReceiptResolutionPolicy.NeedsInspection(r, row.Receipts))))
                return Task.FromResult(false);
            // Retaining a candidate requires an Uncertain status, no scheduled retry, a supplied
            // expectation, and a candidate that still matches an unchanged output.
            if (transition.RetainVerificationCandidate &&
                (transition.Status != ContinualObjectiveStatus.Uncertain ||
                 transition.NextAttemptAtUtc is not null ||
                 transition.ExpectedVerificationCandidate is null ||
                  !ContinualVerificationCandidatePolicy.Matches(row!, row!.LastOutput ?? string.Empty) ||
                  !string.Equals(transition.LastOutput, row.LastOutput, StringComparison.Ordinal)))
                return Task.FromResult(false);
            // Transitions that carry a hold kind are accepted only if the local-result hold policy
            // recognizes them for this row.
            if (transition.RetainedHoldKind is not null &&
                !ContinualLocalResultHoldPolicy.IsTransition(row!, transition))
                return Task.FromResult(false);
            ContinualVerificationExpectation? expected = transition.ExpectedVerificationCandidate;
            // When an expectation is given, it must match the stored candidate, so a transition
            // based on a stale view is refused.
            if (expected is not null && !ContinualVerificationCandidatePolicy.MatchesExpectation(row!, expected))
                return Task.FromResult(false);
            // ValidateCompletion returns a non-null value when completion is not justified, and in
            // that case the whole transition is refused.
            if (transition.Status == ContinualObjectiveStatus.Completed &&
                MissionVerification.ValidateCompletion(row!, transition.Verification, transition.LastOutput) is not null)
                return Task.FromResult(false);
            // A successful transition always bumps the version, so version-guarded claims or stops
            // that read the row earlier will fail.
            _rows[objectiveId] = row! with
            {
                // Most fields are overwritten wholesale from the transition. VerificationHistory
                // only grows, gaining one entry when a verification is supplied.
                Status = transition.Status,
                VerificationHistory = transition.Verification is null ? row.VerificationHistory
                    : [.. row.VerificationHistory, transition.Verification],
                VerificationCandidatePending = !transition.ClearVerificationCandidate
                    && !transition.ContinueSettledWork
                    && (transition.RetainVerificationCandidate
                        || transition.Status == ContinualObjectiveStatus.VerificationPending),
                VerificationCandidate = transition.ClearVerificationCandidate || transition.ContinueSettledWork
                    ? null : row.VerificationCandidate,
                HasPossibleSideEffects = !transition.ClearVerificationCandidate && row.HasPossibleSideEffects,
                UpdatedAtUtc = transition.UpdatedAtUtc,
                LastProgressAtUtc = transition.LastProgressAtUtc,
                NextAttemptAtUtc = transition.NextAttemptAtUtc, LastOutput = transition.LastOutput,
                LastFailure = transition.LastFailure,
                LastOutputFingerprint = transition.LastOutputFingerprint,
                ContinuationFeedback = transition.ContinuationFeedback,
                ConsecutiveNoProgress = transition.ConsecutiveNoProgress,
                CurrentToolName = transition.ClearCurrentTool ? null : row.CurrentToolName,
                LeaseOwner = transition.ReleaseLease ? null : row.LeaseOwner,
                LeaseToken = transition.ReleaseLease ? null : row.LeaseToken,
                LeaseExpiresAtUtc = transition.ReleaseLease ? null : row.LeaseExpiresAtUtc, Version = row.Version + 1
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Overwrites LastOutput and marks a candidate pending. The candidate is built from the row as
    /// it was before this update. Bumping the version invalidates version-guarded callers.
    /// </summary>
    public Task<bool> SaveVerificationCandidateAsync(
        Guid id, string leaseToken, string output, DateTimeOffset atUtc, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!TryGetLeased(id, leaseToken, _time.GetUtcNow(), out ContinualObjectiveSnapshot? row))
                return Task.FromResult(false);
            _rows[id] = row! with
            {
                LastOutput = output, VerificationCandidatePending = true,
                VerificationCandidate = ContinualVerificationCandidatePolicy.Create(row!, output, atUtc),
                UpdatedAtUtc = atUtc, Version = row!.Version + 1
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Stopping needs no lease token, only the current version, so it can interrupt a live lease.
    /// Terminal rows cannot be stopped.
    /// </summary>
    public Task<bool> TryStopAsync(Guid objectiveId, long expectedVersion, string reason,
        DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!_rows.TryGetValue(objectiveId, out ContinualObjectiveSnapshot? row) ||
                row.Version != expectedVersion || ContinualObjectiveStateMachine.IsTerminal(row.Status))
                return Task.FromResult(false);
            // Idle is never due, so the row will not be claimed again. Clearing the token makes
            // every later token-guarded call from the former holder fail.
            _rows[objectiveId] = row with
            {
                Status = ContinualObjectiveStatus.Idle, UpdatedAtUtc = nowUtc, NextAttemptAtUtc = null,
                CurrentToolName = null, ContinuationFeedback = reason, LeaseOwner = null,
                LeaseToken = null, LeaseExpiresAtUtc = null, Version = row.Version + 1
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// An empty token never matches, which means rows with a null LeaseToken cannot be written
    /// through this path. Expiry must be strictly after atUtc, and row is set to null on every
    /// failure.
    /// </summary>
    private bool TryGetLeased(Guid objectiveId, string leaseToken, DateTimeOffset atUtc, out ContinualObjectiveSnapshot? row)
    {
        if (_rows.TryGetValue(objectiveId, out row) && !string.IsNullOrEmpty(leaseToken) &&
            string.Equals(row.LeaseToken, leaseToken, StringComparison.Ordinal) &&
            row.LeaseExpiresAtUtc is { } expiry && expiry > atUtc &&
            !ContinualObjectiveStateMachine.IsTerminal(row.Status)) return true;
        row = null;
        return false;
    }

    /// <summary>
    /// InProgress rows are due when they have no lease or the lease has lapsed, which lets an
    /// abandoned attempt be reclaimed. BackingOff, VerificationFailed and AttentionRequired rows
    /// need both their retry time and any lease to have passed; for example, a row backing off
    /// until 10:05 is not due at 10:00. Every other status is never due.
    /// </summary>
    private static bool IsDue(ContinualObjectiveSnapshot row, DateTimeOffset nowUtc) =>
        row.Status switch
        {
            ContinualObjectiveStatus.InProgress =>
                row.LeaseExpiresAtUtc is null || row.LeaseExpiresAtUtc <= nowUtc,
            ContinualObjectiveStatus.BackingOff or ContinualObjectiveStatus.VerificationFailed
                or ContinualObjectiveStatus.AttentionRequired =>
                (row.NextAttemptAtUtc is null || row.NextAttemptAtUtc <= nowUtc) && (
                    row.LeaseExpiresAtUtc is null || row.LeaseExpiresAtUtc <= nowUtc),
            _ => false
        };

    /// <summary>
    /// Record-struct equality compares the three strings ordinally, so the identity is
    /// case-sensitive after trimming.
    /// </summary>
    private readonly record struct
        ObjectiveIdentity(string PartitionKey, string Surface, string IdempotencyKey)
    { public static ObjectiveIdentity From(ContinualObjectiveStart start) =>
        new(start.PartitionKey.Trim(), start.Surface.Trim(), start.IdempotencyKey.Trim()); }

    /// <summary>
    /// Every required text field rejects whitespace-only values as well as null, and the id may not
    /// be Guid.Empty.
    /// </summary>
    private static void Validate(ContinualObjectiveStart start)
    {
        if (start.Id == Guid.Empty) throw new ArgumentException("Objective id is required.", nameof(start));
        Require(start.Surface, nameof(start.Surface));
        Require(start.PartitionKey, nameof(start.PartitionKey));
        Require(start.IdempotencyKey, nameof(start.IdempotencyKey));
        Require(start.ConversationId, nameof(start.ConversationId));
        Require(start.ExecutorKey, nameof(start.ExecutorKey));
        Require(start.ObjectiveText, nameof(start.ObjectiveText));
        Require(start.ObjectiveSummary, nameof(start.ObjectiveSummary));
        ArgumentNullException.ThrowIfNull(start.Authority);
    }

    private static void Require(string? value, string name)
    { if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException($"{name} is required.", name); }
}
