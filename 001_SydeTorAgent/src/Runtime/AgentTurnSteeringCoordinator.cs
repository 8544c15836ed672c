/*
 * Coordinates steering messages sent into a running agent turn, keeping one ActiveTurn per
 * conversation in _active and indexing each turn by its full key in _turns. Register creates the
 * turn state. RegisterAsync also rebuilds accepted but unapplied steering from the thread event
 * store and the mission authority before other callers can use the turn. SteerAsync checks each
 * request, removes duplicates with a hashed steering id, asks the mission authority when a mission
 * is involved, appends an accepted event, and queues the update. The turn's consumer takes updates
 * with TryTake and confirms them through MarkAppliedAsync. CloseAsync records deferred events for
 * anything not yet applied. Each coordinator operation on a turn runs under that turn's Gate
 * semaphore, and the queue fields are guarded by a separate lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace SydeTor.Agent.Runtime;

public sealed class AgentTurnSteeringCoordinator : IAgentTurnSteeringCoordinator, IAgentTurnSteeringService
{
    /// <summary>
    /// Event kinds read when rebuilding steering state: TurnStarted supplies the profile id for
    /// accepted events that carry none, and the applied and delivery-changed kinds mark completion.
    /// </summary>
    private static readonly IReadOnlySet<AgentThreadItemKind> RecoveryKinds = new HashSet<AgentThreadItemKind>
    {
        AgentThreadItemKind.TurnStarted,
        AgentThreadItemKind.SteeringAccepted,
        AgentThreadItemKind.SteeringApplied,
        AgentThreadItemKind.SteeringDeliveryChanged
    };

    private readonly IAgentThreadEventStore _threadEvents;
    /// <summary>
    /// Optional. When it is null, requests that carry a mission are rejected and all mission
    /// liveness checks are skipped.
    /// </summary>
    private readonly IMissionSteeringAuthority? _missionAuthority;
    /// <summary>
    /// Maps a trimmed conversation id to its most recently registered turn. A newer registration
    /// replaces the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveTurn> _active;
    /// <summary>
    /// Indexed by the full conversation, durable and stream id triple. A turn replaced in _active
    /// stays here unless its registration had a mission, so it can still be marked applied or
    /// closed.
    /// </summary>
    private readonly ConcurrentDictionary<TurnKey, ActiveTurn> _turns;

    public AgentTurnSteeringCoordinator(
        IAgentThreadEventStore threadEvents,
        IMissionSteeringAuthority? missionAuthority = null)
    {
        _threadEvents = threadEvents;
        _missionAuthority = missionAuthority;
        _active = new ConcurrentDictionary<string, ActiveTurn>(StringComparer.Ordinal);
        _turns = new ConcurrentDictionary<TurnKey, ActiveTurn>();
    }

    public async Task<AgentTurnSteeringRegistration?> GetActiveRegistrationAsync(
        string conversationId,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!_active.TryGetValue(conversationId, out var state) || state.IsClosingOrClosed)
            return null;

        var registration = state.Registration;
        // A mission turn whose mission the authority no longer reports as active is dropped on
        // read instead of being returned.
        if (registration?.MissionId is { } missionId &&
            _missionAuthority is not null &&
            !await _missionAuthority.IsActiveAsync(registration, ct))
        {
            // The key-value overloads remove an entry only while it still maps to this state, so a
            // newer registration for the same conversation is never evicted.
            _active.TryRemove(new KeyValuePair<string, ActiveTurn>(state.ConversationId, state));
            _turns.TryRemove(new KeyValuePair<TurnKey, ActiveTurn>(state.Key, state));
            return null;
        }
        return state.Registration;
    }

    /// <summary>
    /// Turns registered this way have a null Registration, so SteerAsync accepts only requests
    /// without a mission for them.
    /// </summary>
    public IAgentTurnSteeringSource Register(
        string conversationId,
        Guid durableTurnId,
        string streamTurnId)
        => Register(conversationId, durableTurnId, streamTurnId, holdGate: false);

    private ActiveTurn Register(
        string conversationId,
        Guid durableTurnId,
        string streamTurnId,
        bool holdGate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(streamTurnId);
        if (durableTurnId == Guid.Empty)
            throw new ArgumentException("A durable turn id is required.", nameof(durableTurnId));

        // Ids are trimmed here, and MarkAppliedAsync and CloseAsync trim theirs too, so the
        // TurnKey values match.
        var state = new ActiveTurn(conversationId.Trim(), durableTurnId, streamTurnId.Trim());
        // The semaphore is new and uncontended, so Wait returns at once. Taking it before the turn
        // is published makes SteerAsync block until recovery ends.
        if (holdGate) state.Gate.Wait();
        // Registering the same triple twice throws.
        if (!_turns.TryAdd(state.Key, state))
            throw new InvalidOperationException($"Turn '{state.StreamTurnId}' is already registered for steering.");
        // The previous turn is replaced but not closed. It leaves _turns only when it belonged to
        // a mission.
        _active.AddOrUpdate(state.ConversationId, state, (_, previous) =>
        {
            if (previous.Registration?.MissionId is not null)
                _turns.TryRemove(new KeyValuePair<TurnKey, ActiveTurn>(previous.Key, previous));
            return state;
        });
        return state;
    }

    /// <summary>
    /// Each call gets a fresh idempotency key and therefore a distinct steering id, so repeated
    /// calls are never deduplicated against each other.
    /// </summary>
    public Task<AgentTurnSteeringResult> SteerAsync(
        string conversationId,
        string expectedTurnId,
        string message,
        CancellationToken ct = default)
        => SteerAsync(new AgentTurnSteeringRequest(
            conversationId,
            expectedTurnId,
            message,
            Guid.NewGuid().ToString("N"),
            "authenticated-host"), ct);

    public async Task<IAgentTurnSteeringSource> RegisterAsync(
        AgentTurnSteeringRegistration registration,
        CancellationToken ct = default)
    {
        // Register takes the gate before the turn becomes visible to SteerAsync, so SteerAsync
        // waits on the gate until recovery has finished and Registration is set.
        var state = Register(
            registration.ConversationId,
            registration.DurableTurnId,
            registration.StreamTurnId,
            holdGate: true);
        var entered = true;
        try
        {
            ct.ThrowIfCancellationRequested();
            // Registration is set before recovery so that the mission and profile filters below,
            // and later SteerAsync checks, see it.
            state.Registration = registration;

            // accepted is keyed by steering id, applied holds ids already delivered, and profiles
            // maps a durable turn id to the profile from its TurnStarted event.
            var accepted = new Dictionary<string, TurnSteeringAccepted>(StringComparer.Ordinal);
            var applied = new HashSet<string>(StringComparer.Ordinal);
            var profiles = new Dictionary<Guid, Guid>();
            var cursor = AgentThreadCursor.Start;
            AgentThreadItemPage page;
            do
            {
                // The whole conversation is scanned in pages of 1000, across every earlier turn,
                // so unapplied steering from a previous turn carries into this one.
                page = await _threadEvents.ReadItemsByKindAsync(
                    registration.ConversationId,
                    cursor,
                    RecoveryKinds,
                    1000,
                    ct).ConfigureAwait(false);
                foreach (var item in page.Items)
                {
                    if (item.Event is TurnStarted start)
                        profiles[item.TurnId] = start.ProfileId;
                    // Receipts are kept only when their mission matches (two nulls match) and
                    // their profile matches. A missing ProfileId falls back to the TurnStarted
                    // profile, which must come earlier in read order, or else to Guid.Empty.
                    if (item.Event is TurnSteeringAccepted evidence &&
                        evidence.Request?.MissionId == registration.MissionId &&
                        (evidence.ProfileId ?? profiles.GetValueOrDefault(item.TurnId)) == registration.ProfileId)
                    {
                        // A later receipt with the same id overwrites an earlier one.
                        accepted[evidence.SteeringId] = evidence;
                    }
                    // Applied ids are collected without the mission or profile filter. Both the
                    // explicit event and a delivery change with status "Applied" count.
                    if (item.Event is TurnSteeringApplied complete)
                        applied.Add(complete.SteeringId);
                    if (item.Event is TurnSteeringDeliveryChanged change && change.Status == "Applied")
                        applied.Add(change.SteeringId);
                }
                cursor = page.NextCursor;
            } while (page.HasMore);

            // SteerAsync can accept through the mission even when appending the receipt throws, so
            // some acceptances may exist only with the authority. They are written back here.
            if (registration.MissionId is { } missionId && _missionAuthority is not null)
            {
                var missingAcceptances = await _missionAuthority
                    .RecoverAcceptedAsync(registration, ct).ConfigureAwait(false);
                foreach (var recovered in missingAcceptances)
                {
                    // The id is recomputed from the request so it equals the id SteerAsync would
                    // derive for the same request.
                    var id = SteeringId(recovered.Request);
                    if (accepted.ContainsKey(id) || applied.Contains(id)) continue;
                    var receipt = new TurnSteeringAccepted(
                        registration.StreamTurnId,
                        id,
                        recovered.Request.Message)
                    {
                        Request = recovered.Request,
                        ProfileId = registration.ProfileId,
                        Sequence = recovered.Sequence,
                        ConstraintRevision = recovered.ConstraintRevision
                    };
                    // EventId is deterministic, so the recovered receipt gets the same event id
                    // SteerAsync would have used.
                    await _threadEvents.AppendAsync(
                        registration.ConversationId,
                        registration.DurableTurnId,
                        EventId(registration.DurableTurnId, id, "accepted"),
                        receipt,
                        ct).ConfigureAwait(false);
                    accepted[id] = receipt;
                }
            }

            // Replaying in Sequence order keeps the original acceptance order. Remember raises the
            // counter, so with recovered sequences 3 and 7 the next NextSequence returns 8.
            foreach (var receipt in accepted.Values.OrderBy(x => x.Sequence))
            {
                state.Remember(receipt);
                if (!applied.Contains(receipt.SteeringId))
                    state.Enqueue(new AgentTurnSteeringUpdate(receipt.SteeringId, receipt.Message));
            }
            return state;
        }
        catch
        {
            // Any failure, including cancellation, closes the half-built turn and removes it
            // conditionally before rethrowing.
            state.BeginClosing();
            state.CompleteClose();
            _active.TryRemove(new KeyValuePair<string, ActiveTurn>(state.ConversationId, state));
            _turns.TryRemove(new KeyValuePair<TurnKey, ActiveTurn>(state.Key, state));
            throw;
        }
        finally
        {
            // The finally block runs after the catch block, so waiting SteerAsync callers wake to
            // a closed turn and report TurnEnded.
            if (entered) state.Gate.Release();
        }
    }

    public async Task<AgentTurnSteeringResult> SteerAsync(
        AgentTurnSteeringRequest request,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ConversationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ExpectedTurnId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Message);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.IdempotencyKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AuthorId);
        var conversationId = request.ConversationId;
        var expectedTurnId = request.ExpectedTurnId!;
        var message = request.Message!;
        // The conversation id is trimmed to match stored keys, and the queued message is the
        // trimmed text. The stored Request keeps the caller's original values.
        var normalizedConversation = conversationId.Trim();
        var normalizedMessage = message.Trim();
        // This lookup runs without the gate, so the turn may close or be replaced before the gate
        // is acquired. That is rechecked below.
        if (!_active.TryGetValue(normalizedConversation, out var state))
            return new AgentTurnSteeringResult(AgentTurnSteeringStatus.NoActiveTurn);

        await state.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // While this call waited, the turn may have closed or been replaced in _active. The
            // reply then names the old turn id.
            if (state.IsClosingOrClosed || !_active.TryGetValue(normalizedConversation, out var current) ||
                !ReferenceEquals(state, current))
            {
                return new AgentTurnSteeringResult(AgentTurnSteeringStatus.TurnEnded, TurnId: state.StreamTurnId);
            }

            // The current turn id is returned on mismatch so the caller can retry against it.
            if (!string.Equals(state.StreamTurnId, expectedTurnId.Trim(), StringComparison.Ordinal))
            {
                return new AgentTurnSteeringResult(
                    AgentTurnSteeringStatus.StaleExpectedTurn,
                    TurnId: state.StreamTurnId);
            }
            // A null mission matches only a registration with no mission, including turns
            // registered without a registration.
            if (request.MissionId != state.Registration?.MissionId)
            {
                return new AgentTurnSteeringResult(AgentTurnSteeringStatus.Rejected, TurnId: null)
                {
                    Reason = "mission-mismatch"
                };
            }

            // The same conversation, mission, author and idempotency key always produce the same
            // id, whatever the message.
            var id = SteeringId(request);
            // A receipt may exist only in the event store, for example after a restart or from a
            // registration that skipped it, so the store is searched before treating the key as
            // new; a match not yet applied is replayed into this turn's queue.
            if (!state.Accepted.ContainsKey(id))
            {
                // This scan has no mission or profile filter and keeps the first matching receipt,
                // while recovery keeps the last.
                var cursor = AgentThreadCursor.Start;
                TurnSteeringAccepted? found = null;
                var wasApplied = false;
                for (;;)
                {
                    var page = await _threadEvents.ReadItemsByKindAsync(
                        state.ConversationId,
                        cursor,
                        RecoveryKinds,
                        1000,
                        ct).ConfigureAwait(false);
                    foreach (var item in page.Items)
                    {
                        if (item.Event is TurnSteeringAccepted a && a.SteeringId == id)
                            found ??= a;
                        if (item.Event is TurnSteeringApplied done && done.SteeringId == id)
                            wasApplied = true;
                        if (item.Event is TurnSteeringDeliveryChanged change &&
                            change.SteeringId == id && change.Status == "Applied")
                            wasApplied = true;
                    }
                    if (!page.HasMore) break;
                    cursor = page.NextCursor;
                }
                if (found is { } durable)
                {
                    state.Remember(durable);
                    if (!wasApplied)
                        state.Enqueue(new AgentTurnSteeringUpdate(durable.SteeringId, durable.Message));
                }
            }
            if (state.Accepted.TryGetValue(id, out var previous))
            {
                // Every field is compared through its JSON form. Resending the same key with an
                // edited message is rejected as a content mismatch, while an identical resend
                // returns the original sequence without writing or queuing anything.
                var same = JsonSerializer.Serialize(previous.Request) == JsonSerializer.Serialize(request);
                return same
                    ? new AgentTurnSteeringResult(
                        AgentTurnSteeringStatus.Accepted,
                        id,
                        state.StreamTurnId)
                    {
                        Sequence = previous.Sequence,
                        ConstraintRevision = previous.ConstraintRevision
                    }
                    : new AgentTurnSteeringResult(AgentTurnSteeringStatus.Rejected, TurnId: null)
                    {
                        Reason = "idempotency-key-content-mismatch"
                    };
            }

            MissionSteeringAuthorityResult? authority = null;
            // Mission requests need both the authority and a registration. The authority may
            // refuse, and its reason is passed through.
            if (request.MissionId is not null)
            {
                if (_missionAuthority is null || state.Registration is null)
                {
                    return new AgentTurnSteeringResult(AgentTurnSteeringStatus.Rejected, TurnId: null)
                    {
                        Reason = "mission-steering-adapter-unavailable"
                    };
                }
                authority = await _missionAuthority
                    .ApplyAsync(request, state.Registration, ct).ConfigureAwait(false);
                if (!authority.Accepted)
                {
                    return new AgentTurnSteeringResult(AgentTurnSteeringStatus.Rejected, TurnId: null)
                    {
                        Reason = authority.Reason
                    };
                }
            }
            else if (request.Restriction is not null)
            {
                return new AgentTurnSteeringResult(AgentTurnSteeringStatus.Rejected, TurnId: null)
                {
                    Reason = "mission-restriction-needs-mission"
                };
            }

            var update = new AgentTurnSteeringUpdate(id, normalizedMessage);
            // The sequence is taken under the gate, because NextSequence is not locked.
            var evidence = new TurnSteeringAccepted(state.StreamTurnId, id, normalizedMessage)
            {
                Request = request,
                ProfileId = state.Registration?.ProfileId,
                Sequence = state.NextSequence(),
                ConstraintRevision = authority?.ConstraintRevision
            };
            try
            {
                // The receipt is appended before the update is queued, so a failed append leaves
                // nothing in memory, except in the mission case below.
                await _threadEvents.AppendAsync(
                    state.ConversationId,
                    state.DurableTurnId,
                    EventId(state.DurableTurnId, update.SteeringId, "accepted"),
                    evidence,
                    ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException) when (authority?.Accepted == true)
            {
                // The mission already accepted, so the update is still queued and reported.
                // RecoverAcceptedAsync lets a later RegisterAsync write the missing receipt.
                state.Remember(evidence);
                state.Enqueue(update);
                return new AgentTurnSteeringResult(
                    AgentTurnSteeringStatus.Accepted,
                    id,
                    state.StreamTurnId)
                {
                    Sequence = evidence.Sequence,
                    ConstraintRevision = authority.ConstraintRevision,
                    Reason = "Accepted by the active mission; queued for its next execution boundary."
                };
            }
            catch (InvalidOperationException)
            {
                // Without mission acceptance, a failed append ends the turn. Exception types other
                // than InvalidOperationException propagate, and the gate is still released.
                state.BeginClosing();
                state.CompleteClose();
                _active.TryRemove(new KeyValuePair<string, ActiveTurn>(
                    state.ConversationId,
                    state));
                _turns.TryRemove(new KeyValuePair<TurnKey, ActiveTurn>(
                    state.Key,
                    state));
                return new AgentTurnSteeringResult(
                    AgentTurnSteeringStatus.TurnEnded,
                    TurnId: state.StreamTurnId);
            }
            // Enqueue signals a consumer waiting in WaitForUpdateAsync.
            state.Remember(evidence);
            state.Enqueue(update);
            return new AgentTurnSteeringResult(AgentTurnSteeringStatus.Accepted, update.SteeringId, state.StreamTurnId)
            {
                Sequence = evidence.Sequence,
                ConstraintRevision = evidence.ConstraintRevision
            };
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Looks up the turn by the exact key in _turns and returns silently when it is unknown. Only
    /// an update already taken by TryTake is cleared, and no event is written.
    /// </summary>
    public async Task MarkAppliedAsync(
        string conversationId,
        Guid durableTurnId,
        string streamTurnId,
        string steeringId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(streamTurnId);
        ArgumentException.ThrowIfNullOrWhiteSpace(steeringId);
        var key = new TurnKey(conversationId.Trim(), durableTurnId, streamTurnId.Trim());
        if (!_turns.TryGetValue(key, out var state)) return;
        await state.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            state.MarkApplied(steeringId);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    public async Task<IReadOnlyList<TurnSteeringDeferred>> CloseAsync(
        string conversationId,
        Guid durableTurnId,
        string streamTurnId,
        CancellationToken ct = default)
    {
        var key = new TurnKey(conversationId.Trim(), durableTurnId, streamTurnId.Trim());
        if (!_turns.TryGetValue(key, out var state))
            return Array.Empty<TurnSteeringDeferred>();
        await state.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A second close of an already closed turn returns no deferrals.
            if (state.IsClosed) return Array.Empty<TurnSteeringDeferred>();
            var registration = state.Registration;
            // While the mission is still active, the turn stays open and registered. Deferred
            // events are still written, but the updates remain queued, so a later close writes
            // them again under the same event ids.
            var missionContinues = registration?.MissionId is not null &&
                _missionAuthority is not null &&
                await _missionAuthority.IsActiveAsync(registration, ct);
            // Closing starts before events are written because TryTake does not use the gate.
            // Without this, the consumer could take an update that is also being deferred.
            if (!missionContinues) state.BeginClosing();
            var deferred = new List<TurnSteeringDeferred>();
            // Both pending updates and updates taken but not yet marked applied are deferred, in
            // their original enqueue order.
            foreach (var update in state.SnapshotUnapplied())
            {
                var turnEvent = new TurnSteeringDeferred(
                    state.StreamTurnId,
                    update.SteeringId,
                    update.Message,
                    "The turn ended before this update reached the model. It was kept for the next message.");
                // If an append throws, the exception propagates and the turn stays closing but
                // registered, so a retry repeats the deferrals.
                await _threadEvents.AppendAsync(
                    state.ConversationId,
                    state.DurableTurnId,
                    EventId(state.DurableTurnId, update.SteeringId, "deferred"),
                    turnEvent,
                    ct).ConfigureAwait(false);
                deferred.Add(turnEvent);
            }
            if (missionContinues) return deferred;
            // Closed state clears the queues. Removal is conditional so a newer turn for the
            // conversation survives.
            state.CompleteClose();
            _active.TryRemove(new KeyValuePair<string, ActiveTurn>(state.ConversationId, state));
            _turns.TryRemove(new KeyValuePair<TurnKey, ActiveTurn>(state.Key, state));
            return deferred;
        }
        finally
        {
            state.Gate.Release();
        }
    }

    /// <summary>
    /// Value equality over all three parts, with ordinal string comparison.
    /// </summary>
    private readonly record struct TurnKey(string ConversationId, Guid DurableTurnId, string StreamTurnId);

    /// <summary>
    /// State for one turn. Gate serialises coordinator calls, and Sync guards the queue fields,
    /// because the consumer calls TryTake and WaitForUpdateAsync without the gate.
    /// </summary>
    private sealed class ActiveTurn : IAgentTurnSteeringSource, SydeTor.Abstractions.LlmRouting.IChatSteeringSource
    {
        /// <summary>
        /// Acceptance sequence. It is separate from _nextOrder, which only orders the in-memory
        /// queue.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// A capacity-one channel that drops the oldest item acts as a wake-up flag. Three enqueues
        /// before a read leave one signal, so the reader should call TryTake until it returns
        /// false.
        /// </summary>
        private readonly Channel<bool> _signal = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest
            });
        public ActiveTurn(string conversationId, Guid durableTurnId, string streamTurnId)
        {
            ConversationId = conversationId;
            DurableTurnId = durableTurnId;
            StreamTurnId = streamTurnId;
            Key = new TurnKey(conversationId, durableTurnId, streamTurnId);
            Gate = new SemaphoreSlim(1, 1);
        }
        /// <summary>
        /// Null for turns created by the plain Register overload.
        /// </summary>
        public AgentTurnSteeringRegistration? Registration { get; set; }
        /// <summary>
        /// Every receipt this turn has seen, kept for idempotency checks and never removed.
        /// </summary>
        public Dictionary<string, TurnSteeringAccepted> Accepted { get; } = new(StringComparer.Ordinal);
        public long NextSequence() => ++_sequence;
        public void Remember(TurnSteeringAccepted accepted)
        {
            Accepted[accepted.SteeringId] = accepted;
            // Max keeps the counter monotonic when a recovered receipt carries a higher sequence.
            _sequence = Math.Max(_sequence, accepted.Sequence);
        }

        /// <summary>
        /// Waits only for the signal and does not return the update. The caller then drains the
        /// queue with TryTake.
        /// </summary>
        async ValueTask SydeTor.Abstractions.LlmRouting.IChatSteeringSource.WaitForUpdateAsync(CancellationToken ct)
            => await _signal.Reader.ReadAsync(ct).ConfigureAwait(false);
        public string ConversationId { get; }
        public Guid DurableTurnId { get; }
        public string StreamTurnId { get; }
        public TurnKey Key { get; }
        public SemaphoreSlim Gate { get; }
        /// <summary>
        /// Guards Pending, InFlight, _nextOrder and the two closing flags.
        /// </summary>
        private readonly object Sync = new();
        /// <summary>
        /// Order records enqueue position, so Pending and InFlight can be merged back into their
        /// original order.
        /// </summary>
        private sealed record PendingUpdate(long Order, AgentTurnSteeringUpdate Update);
        private readonly Queue<PendingUpdate> Pending = new();
        /// <summary>
        /// Updates handed out by TryTake but not yet confirmed by MarkApplied, keyed by steering
        /// id.
        /// </summary>
        private readonly Dictionary<string, PendingUpdate> InFlight = new(StringComparer.Ordinal);
        private long _nextOrder;
        private bool _closing;
        private bool _closed;
        public bool IsClosingOrClosed { get { lock (Sync) return _closing || _closed; } }
        public bool IsClosed { get { lock (Sync) return _closed; } }

        public void Enqueue(AgentTurnSteeringUpdate update)
        {
            lock (Sync)
            {
                // Nothing can be queued once closing has begun.
                if (_closing || _closed)
                    throw new InvalidOperationException("The turn ended before the update could be queued.");
                Pending.Enqueue(new PendingUpdate(++_nextOrder, update));
                _signal.Writer.TryWrite(true);
            }
        }

        public void BeginClosing()
        {
            lock (Sync) _closing = true;
        }

        public void MarkApplied(string steeringId)
        {
            // Removing an unknown or already applied id has no effect.
            lock (Sync) InFlight.Remove(steeringId);
        }

        public IReadOnlyList<AgentTurnSteeringUpdate> SnapshotUnapplied()
        {
            lock (Sync) return Pending.Concat(InFlight.Values).OrderBy(item => item.Order)
                .Select(item => item.Update).ToArray();
        }

        public void CompleteClose()
        {
            lock (Sync)
            {
                Pending.Clear();
                InFlight.Clear();
                _closed = true;
            }
        }

        /// <summary>
        /// Moves the head of Pending into InFlight. It returns false once closing starts, even if
        /// updates remain, so CloseAsync can defer them.
        /// </summary>
        public bool TryTake(out AgentTurnSteeringUpdate? update)
        {
            lock (Sync)
            {
                if (_closing || _closed || Pending.Count == 0)
                {
                    update = null;
                    return false;
                }
                var item = Pending.Dequeue();
                InFlight.Add(item.Update.SteeringId, item);
                update = item.Update;
                return true;
            }
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the newline-joined identity fields. The message is excluded so a
    /// content change under the same key can be detected. A null MissionId formats as empty text.
    /// </summary>
    private static string SteeringId(AgentTurnSteeringRequest request)
    {
        var identity = $"{request.ConversationId}\n{request.MissionId:D}\n{request.AuthorId}\n{request.IdempotencyKey}";
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    /// <summary>
    /// The suffix separates the accepted and deferred events for the same steering id within one
    /// turn.
    /// </summary>
    private static string EventId(Guid turnId, string steeringId, string suffix)
        => $"{turnId:N}:steer:{steeringId}:{suffix}";
}
