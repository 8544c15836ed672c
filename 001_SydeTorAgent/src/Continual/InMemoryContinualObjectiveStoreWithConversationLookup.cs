/*
 * Keeps continual objective snapshots in memory by id, plus an identity index on the trimmed
 * partition key, surface and idempotency key, so that a repeated start joins the existing
 * objective. Every mutation runs under one lock and stores a new `with` copy, so a snapshot handed
 * out earlier is never changed afterwards. A worker lists candidates with GetDueAsync and takes a
 * lease through TryClaimAsync using the version it read. It then passes the lease token to
 * heartbeat, receipt, progress, candidate and transition calls, while TryStopAsync uses the
 * version instead of a token. Claim, transition, candidate save and stop bump the version;
 * heartbeat, receipt and progress do not.
 */
using System.Collections.Concurrent;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Single-process reference store. Copies make every returned snapshot immutable for its lifetime
/// while still allowing the contract to remain implementable by a durable store.
/// </summary>
public sealed class InMemoryContinualObjectiveStore : IContinualObjectiveStore
{
    /// <summary>
    /// Used only where the caller supplies no clock time: the lease check in receipt, progress,
    /// transition and candidate-save calls. Heartbeat and claim use the caller's nowUtc instead.
    /// </summary>
    private readonly TimeProvider _time;
    public bool SupportsRetainedVerificationCandidates => true;

    /// <summary>
    /// Serializes every write and the multi-row queries, so each check-then-replace sequence below
    /// is atomic with respect to the others.
    /// </summary>
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<Guid, ContinualObjectiveSnapshot> _rows = new();
    /// <summary>
    /// Plain dictionary, touched only under _gate; entries are added together with their row and
    /// never removed here.
    /// </summary>
    private readonly Dictionary<ObjectiveIdentity, Guid> _identity = [];

    /// <summary>
    /// A null provider falls back to the system clock.
    /// </summary>
    public InMemoryContinualObjectiveStore(TimeProvider? timeProvider = null) =>
        _time = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Validation and the cancellation check run before the lock is taken. Example: a first start
    /// with partition " p1 " and a second with "p1", the same surface and the same idempotency key,
    /// both resolve to one identity, so the second call returns the first snapshot.
    /// </summary>
    public Task<ContinualObjectiveSnapshot> CreateOrJoinAsync(
        ContinualObjectiveStart start,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(start);
        ct.ThrowIfCancellationRequested();
        // Whitespace-only strings count as missing, and an empty Guid id is rejected.
        Validate(start);

        lock (_gate)
        {
            var key = ObjectiveIdentity.From(start);
            if (_identity.TryGetValue(key, out var existingId))
            {
                // This lookup cannot miss, because identity entries are only written next to their
                // row and rows are never removed.
                var existing = _rows[existingId];
                // Rejoining requires the same conversation and executor; the comparison uses the
                // stored trimmed values against trimmed input, so surrounding whitespace in the
                // second request is ignored.
                if (!string.Equals(existing.ConversationId, start.ConversationId.Trim(), StringComparison.Ordinal) ||
                    !string.Equals(existing.ExecutorKey, start.ExecutorKey.Trim(), StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"Continual objective idempotency key '{start.IdempotencyKey}' was reused for another conversation or executor.");
                // The stored snapshot comes back unchanged; the second request's id, mission, text
                // and other fields are ignored.
                return Task.FromResult(existing);
            }
            // A new identity whose id is already taken is rejected rather than overwriting the
            // other objective.
            if (_rows.ContainsKey(start.Id))
                throw new InvalidOperationException($"Continual objective id '{start.Id}' already exists under another trigger key.");

            // A new row starts InProgress at version 0 with no lease, which IsDue treats as due,
            // so it can be claimed immediately.
            var created = new ContinualObjectiveSnapshot
            {
                Id = start.Id,
                Surface = start.Surface.Trim(),
                PartitionKey = start.PartitionKey.Trim(),
                IdempotencyKey = start.IdempotencyKey.Trim(),
                ConversationId = start.ConversationId.Trim(),
                ExecutorKey = start.ExecutorKey.Trim(),
                ExecutorPayloadJson = start.ExecutorPayloadJson,
                Mission = start.Mission,
                Checkpoint = start.Checkpoint,
                InitialTurnId = start.InitialTurnId,
                LatestTurnId = start.InitialTurnId,
                ObjectiveText = start.ObjectiveText,
                ObjectiveSummary = start.ObjectiveSummary,
                Authority = start.Authority,
                Status = ContinualObjectiveStatus.InProgress,
                CreatedAtUtc = nowUtc,
                UpdatedAtUtc = nowUtc,
                LastProgressAtUtc = nowUtc,
                AttemptCount = 0,
                Provider = start.Provider,
                Model = start.Model,
                Version = 0
            };
            _rows[start.Id] = created;
            _identity[key] = start.Id;
            return Task.FromResult(created);
        }
    }

    /// <summary>
    /// Reads without taking _gate, relying on the concurrent dictionary; an unknown id yields null.
    /// </summary>
    public Task<ContinualObjectiveSnapshot?> GetAsync(Guid objectiveId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(_rows.GetValueOrDefault(objectiveId));
    }

    /// <summary>
    /// Arguments are compared ordinally and are not trimmed, while stored values are trimmed, so
    /// padded input finds nothing. Ties on CreatedAtUtc fall back to the newest UpdatedAtUtc; no
    /// match yields null.
    /// </summary>
    public Task<ContinualObjectiveSnapshot?> GetLatestForConversationAsync(
        string partitionKey,
        string conversationId,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            var existing = _rows.Values
                .Where(o => string.Equals(o.PartitionKey, partitionKey, StringComparison.Ordinal) &&
                            string.Equals(o.ConversationId, conversationId, StringComparison.Ordinal))
                .OrderByDescending(o => o.CreatedAtUtc)
                .ThenByDescending(o => o.UpdatedAtUtc)
                .FirstOrDefault();
            return Task.FromResult(existing);
        }
    }

    /// <summary>
    /// Orders by next attempt time, else lease expiry, else last update. Example: a retry row due
    /// at 10:00 sorts ahead of an in-progress row whose lease expired at 10:05.
    /// </summary>
    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> GetDueAsync(
        DateTimeOffset nowUtc,
        int take,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A zero or negative batch size throws instead of returning an empty list.
        if (take <= 0) throw new ArgumentOutOfRangeException(nameof(take));
        lock (_gate)
        {
            IReadOnlyList<ContinualObjectiveSnapshot> due = _rows.Values
                .Where(row => IsDue(row, nowUtc))
                .OrderBy(row => row.NextAttemptAtUtc ?? row.LeaseExpiresAtUtc ?? row.UpdatedAtUtc)
                .Take(take)
                .ToArray();
            return Task.FromResult(due);
        }
    }

    /// <summary>
    /// Optimistic claim: the id must exist, the version must equal what the caller read, the row
    /// must be due and no lease may still be live. Any miss returns null rather than throwing.
    /// </summary>
    public Task<ContinualObjectiveLease?> TryClaimAsync(
        Guid objectiveId,
        long expectedVersion,
        string ownerId,
        DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(ownerId)) throw new ArgumentException("A lease owner is required.", nameof(ownerId));
        if (leaseExpiresAtUtc <= nowUtc) throw new ArgumentOutOfRangeException(nameof(leaseExpiresAtUtc));
        lock (_gate)
        {
            if (!_rows.TryGetValue(objectiveId, out var current) || current.Version != expectedVersion || !IsDue(current, nowUtc) ||
                current.LeaseExpiresAtUtc is { } liveDeadline && liveDeadline > nowUtc)
                return Task.FromResult<ContinualObjectiveLease?>(null);

            // The N format gives a 32-digit hex string with no hyphens.
            var token = Guid.NewGuid().ToString("N");
            var version = current.Version + 1;
            // Example: a row at version 3 with AttemptCount 1 becomes version 4 with AttemptCount
            // 2, and the returned lease carries version 4. Status is forced back to InProgress and
            // the retry time and current tool are cleared.
            var claimed = current with
            {
                Status = ContinualObjectiveStatus.InProgress,
                AttemptCount = current.AttemptCount + 1,
                UpdatedAtUtc = nowUtc,
                NextAttemptAtUtc = null,
                CurrentToolName = null,
                LeaseOwner = ownerId.Trim(),
                LeaseToken = token,
                LeaseExpiresAtUtc = leaseExpiresAtUtc,
                Version = version
            };
            _rows[objectiveId] = claimed;
            return Task.FromResult<ContinualObjectiveLease?>(
                new ContinualObjectiveLease(objectiveId, claimed.LeaseOwner!, token, nowUtc, leaseExpiresAtUtc, version));
        }
    }

    /// <summary>
    /// Extends the lease only while the current lease is still valid at the caller's nowUtc. Any
    /// expiry after nowUtc is accepted, so a heartbeat can also shorten the lease. The version is
    /// left unchanged.
    /// </summary>
    public Task<bool> HeartbeatAsync(
        Guid objectiveId,
        string leaseToken,
        DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (leaseExpiresAtUtc <= nowUtc) throw new ArgumentOutOfRangeException(nameof(leaseExpiresAtUtc));
        lock (_gate)
        {
            if (!TryGetLeased(objectiveId, leaseToken, nowUtc, out var row))
                return Task.FromResult(false);
            _rows[objectiveId] = row! with { LeaseExpiresAtUtc = leaseExpiresAtUtc };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// A receipt is accepted only for the matching objective under a valid lease, with a sequence
    /// not below LastEventSequence; an equal sequence is allowed here, unlike in
    /// RecordProgressAsync.
    /// </summary>
    public Task<bool> UpsertReceiptAsync(
        Guid objectiveId,
        string leaseToken,
        ContinualToolReceipt receipt,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // Completion time is preferred, so a finished receipt moves the progress clock to when
            // the tool ended.
            var receiptTimestampUtc = receipt.CompletedAtUtc ?? receipt.StartedAtUtc;
            if (receipt.ObjectiveId != objectiveId ||
                !TryGetLeased(objectiveId, leaseToken, _time.GetUtcNow(), out var row) ||
                receipt.Sequence < row!.LastEventSequence)
                return Task.FromResult(false);

            var receipts = row.Receipts.ToList();
            // A receipt is identified by attempt number plus tool call id; the same call id in
            // another attempt is stored as a separate entry.
            var existing = receipts.FindIndex(saved =>
                saved.Attempt == receipt.Attempt &&
                string.Equals(saved.ToolCallId, receipt.ToolCallId, StringComparison.Ordinal));
            if (existing >= 0)
            {
                // An older sequence for the same receipt is refused, so a late Started event
                // cannot overwrite a Completed one.
                if (receipt.Sequence < receipts[existing].Sequence)
                    return Task.FromResult(false);
                receipts[existing] = receipt;
            }
            else
            {
                receipts.Add(receipt);
            }

            // HasPossibleSideEffects is sticky: once a dispatched, non-read-only receipt arrives
            // it stays true until a transition clears the candidate. LastFailure changes only on
            // error receipts, and the current tool is set only while a receipt is in the Started
            // state.
            _rows[objectiveId] = row with
            {
                Receipts = receipts.ToArray(),
                HasPossibleSideEffects = row.HasPossibleSideEffects ||
                    (receipt.WasDispatched && receipt.SideEffect != ContinualSideEffectClass.ReadOnly),
                CurrentToolName = receipt.State == ContinualToolReceiptState.Started ? receipt.ToolName : null,
                LastFailure = receipt.IsError ? receipt.Result : row.LastFailure,
                UpdatedAtUtc = receiptTimestampUtc,
                LastProgressAtUtc = receiptTimestampUtc,
                LastEventSequence = receipt.Sequence
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Requires a strictly greater sequence. Example: with LastEventSequence 5, sequence 5 is
    /// rejected and 6 is stored.
    /// </summary>
    public Task<bool> RecordProgressAsync(
        Guid objectiveId,
        string leaseToken,
        long sequence,
        string toolName,
        string status,
        DateTimeOffset atUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!TryGetLeased(objectiveId, leaseToken, _time.GetUtcNow(), out var row) || sequence <= row!.LastEventSequence)
                return Task.FromResult(false);
            _rows[objectiveId] = row with
            {
                CurrentToolName = toolName,
                ContinuationFeedback = status,
                UpdatedAtUtc = atUtc,
                LastProgressAtUtc = atUtc,
                LastEventSequence = sequence
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Checks run in order, and any failure returns false with the row untouched.
    /// </summary>
    public Task<bool> ApplyTransitionAsync(
        Guid objectiveId,
        string leaseToken,
        ContinualObjectiveTransition transition,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transition);
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!TryGetLeased(objectiveId, leaseToken, _time.GetUtcNow(), out var row))
                return Task.FromResult(false);
            // Retaining a candidate needs an Uncertain status, no scheduled retry, an expected
            // candidate, a stored candidate that matches the stored output, and the same output
            // echoed back in the transition.
            if (transition.RetainVerificationCandidate &&
                (transition.Status != ContinualObjectiveStatus.Uncertain ||
                 transition.NextAttemptAtUtc is not null ||
                 transition.ExpectedVerificationCandidate is null ||
                 !ContinualVerificationCandidatePolicy.Matches(row, row.LastOutput ?? string.Empty) ||
                 !string.Equals(transition.LastOutput, row.LastOutput, StringComparison.Ordinal)))
                return Task.FromResult(false);
            // A retained hold is accepted only when the hold policy recognises this
            // row-to-transition move.
            if (transition.RetainedHoldKind is not null &&
                !ContinualLocalResultHoldPolicy.IsTransition(row, transition))
                return Task.FromResult(false);
            if (transition.ExpectedVerificationCandidate is { } expectedCandidate &&
                !ContinualVerificationCandidatePolicy.MatchesExpectation(row, expectedCandidate))
                return Task.FromResult(false);
            // Completion is refused whenever mission verification returns a non-null result for
            // the supplied run and output.
            if (transition.Status == ContinualObjectiveStatus.Completed &&
                MissionVerification.ValidateCompletion(row, transition.Verification, transition.LastOutput) is not null)
                return Task.FromResult(false);
            // Example: Status VerificationPending without ClearVerificationCandidate sets the
            // pending flag. Clearing instead drops the candidate, the pending flag and the
            // side-effect flag together. Unless ReleaseLease is set, the lease stays in place, so
            // the same token keeps working for further calls.
            _rows[objectiveId] = row with
            {
                Status = transition.Status,
                VerificationHistory = transition.Verification is { } run
                    ? [.. row.VerificationHistory, run]
                    : row.VerificationHistory,
                VerificationCandidatePending = !transition.ClearVerificationCandidate &&
                    (transition.RetainVerificationCandidate || transition.Status == ContinualObjectiveStatus.VerificationPending),
                VerificationCandidate = transition.ClearVerificationCandidate ? null : row.VerificationCandidate,
                HasPossibleSideEffects = !transition.ClearVerificationCandidate && row.HasPossibleSideEffects,
                UpdatedAtUtc = transition.UpdatedAtUtc,
                LastProgressAtUtc = transition.LastProgressAtUtc,
                NextAttemptAtUtc = transition.NextAttemptAtUtc,
                LastOutput = transition.LastOutput,
                LastFailure = transition.LastFailure,
                LastOutputFingerprint = transition.LastOutputFingerprint,
                ContinuationFeedback = transition.ContinuationFeedback,
                ConsecutiveNoProgress = transition.ConsecutiveNoProgress,
                CurrentToolName = transition.ClearCurrentTool ? null : row.CurrentToolName,
                LeaseOwner = transition.ReleaseLease ? null : row.LeaseOwner,
                LeaseToken = transition.ReleaseLease ? null : row.LeaseToken,
                LeaseExpiresAtUtc = transition.ReleaseLease ? null : row.LeaseExpiresAtUtc,
                Version = row.Version + 1
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// The candidate is built from the snapshot before this update, then LastOutput is replaced,
    /// the pending flag is raised and the version is bumped.
    /// </summary>
    public Task<bool> SaveVerificationCandidateAsync(
        Guid id,
        string leaseToken,
        string output,
        DateTimeOffset atUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!TryGetLeased(id, leaseToken, _time.GetUtcNow(), out var row))
                return Task.FromResult(false);
            _rows[id] = row! with
            {
                LastOutput = output,
                VerificationCandidatePending = true,
                VerificationCandidate = ContinualVerificationCandidatePolicy.Create(row, output, atUtc),
                UpdatedAtUtc = atUtc,
                Version = row.Version + 1
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Stops by version alone, with no lease token, so it works even while another worker holds a
    /// lease. Clearing the lease makes that worker's token fail in TryGetLeased afterwards, and
    /// Idle is never due, so the row is not picked up again.
    /// </summary>
    public Task<bool> TryStopAsync(
        Guid objectiveId,
        long expectedVersion,
        string reason,
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!_rows.TryGetValue(objectiveId, out var row) ||
                row.Version != expectedVersion ||
                ContinualObjectiveStateMachine.IsTerminal(row.Status))
                return Task.FromResult(false);

            _rows[objectiveId] = row with
            {
                Status = ContinualObjectiveStatus.Idle,
                UpdatedAtUtc = nowUtc,
                NextAttemptAtUtc = null,
                CurrentToolName = null,
                ContinuationFeedback = reason,
                LeaseOwner = null,
                LeaseToken = null,
                LeaseExpiresAtUtc = null,
                Version = row.Version + 1
            };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// The token must be non-empty, must equal the stored token, and the stored expiry must be
    /// later than atUtc on a non-terminal row. On failure row is set to null.
    /// </summary>
    private bool TryGetLeased(
        Guid objectiveId,
        string leaseToken,
        DateTimeOffset atUtc,
        out ContinualObjectiveSnapshot? row)
    {
        if (_rows.TryGetValue(objectiveId, out row) &&
            !string.IsNullOrEmpty(leaseToken) &&
            string.Equals(row.LeaseToken, leaseToken, StringComparison.Ordinal) &&
            row.LeaseExpiresAtUtc is { } deadline &&
            deadline > atUtc &&
            !ContinualObjectiveStateMachine.IsTerminal(row.Status))
            return true;
        row = null;
        return false;
    }

    /// <summary>
    /// Example: RetryScheduled with NextAttemptAtUtc 10:00 and no lease is not due at 09:59 but is
    /// due at 10:00, since the comparison is inclusive. Every status not listed, including Idle, is
    /// never due.
    /// </summary>
    private static bool IsDue(ContinualObjectiveSnapshot row, DateTimeOffset nowUtc) =>
        row.Status switch
        {
            // Finite retry owners are admitted only after their next-attempt time.
            ContinualObjectiveStatus.RetryScheduled or
            ContinualObjectiveStatus.VerificationPending or
            ContinualObjectiveStatus.Uncertain or
            ContinualObjectiveStatus.AttentionRequired
                => (row.NextAttemptAtUtc is null || row.NextAttemptAtUtc <= nowUtc) &&
                   (row.LeaseExpiresAtUtc is null || row.LeaseExpiresAtUtc <= nowUtc),
            // In-progress owners are admitted only after their lease expires.
            ContinualObjectiveStatus.InProgress => row.LeaseExpiresAtUtc is null || row.LeaseExpiresAtUtc <= nowUtc,
            _ => false
        };

    /// <summary>
    /// Authority may not be null; mission, checkpoint, payload, provider and model are not checked
    /// here.
    /// </summary>
    private static void Validate(ContinualObjectiveStart start)
    {
        if (start.Id == Guid.Empty)
            throw new ArgumentException("Objective id is required.", nameof(start));
        Require(start.Surface, nameof(start.Surface));
        Require(start.PartitionKey, nameof(start.PartitionKey));
        Require(start.IdempotencyKey, nameof(start.IdempotencyKey));
        Require(start.ConversationId, nameof(start.ConversationId));
        Require(start.ExecutorKey, nameof(start.ExecutorKey));
        Require(start.ObjectiveText, nameof(start.ObjectiveText));
        Require(start.ObjectiveSummary, nameof(start.ObjectiveSummary));
        ArgumentNullException.ThrowIfNull(start.Authority);
    }

    /// <summary>
    /// Throws ArgumentException carrying the property name for null, empty or whitespace-only
    /// values.
    /// </summary>
    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{name} is required.", name);
    }

    /// <summary>
    /// Value equality with ordinal, case-sensitive string comparison. Conversation and executor are
    /// not part of the key; CreateOrJoinAsync checks them separately when a start rejoins.
    /// </summary>
    private readonly record struct ObjectiveIdentity(
        string PartitionKey,
        string Surface,
        string IdempotencyKey)
    {
        public static ObjectiveIdentity From(ContinualObjectiveStart start) =>
            new(start.PartitionKey.Trim(), start.Surface.Trim(), start.IdempotencyKey.Trim());
    }
}
