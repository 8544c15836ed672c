/*
 * Runs a batch of tool calls for one profile, conversation and turn as durable journal records.
 * RunAsync validates the batch and sorts it by declared dependencies. It reserves one queue slot
 * per call and, unless a live batch lease is supplied, takes the per-profile gate and the store
 * lease. It then registers each call and chains one RunOneAsync task per call, which starts only
 * after its ordering, dependency and resource-key predecessors. Each state change goes through
 * SaveAsync, which writes with version fencing, and ReconcileAsync later resolves rows that a
 * stopped turn left Queued, Running or Uncertain.
 */
namespace SydeTor.Agent.ToolUseEngine;

using System.Collections.Concurrent;
using System.Linq;

/// <summary>
/// Conservative strict phase scheduler: serial by default, explicitly
/// dependency-shared-and-resource-exclusive reentrant calls, fixed DAG
/// dependencies, durable admission, and mandatory validated checkpoints.
/// A pure read never becomes concurrent unless its declaration is reviewed.
/// Bounded queue and worker capacity is backpressure that limits execution
/// parallelism; serial and reviewed-resource ordering claims remain intact.
/// Cross-process profile and resource/idempotency leases reject overlap.
/// </summary>
public sealed class DurableToolScheduler {
    private readonly IScheduledToolStore _store;
    private readonly ToolSchedulerOptions _options;
    /// <summary>
    /// Queue slots, taken one per call and held for the whole RunAsync batch; schedulers built with
    /// the same ToolSchedulerCapacity share them.
    /// </summary>
    private readonly SemaphoreSlim _capacity;
    /// <summary>
    /// Worker slots are held only while a call is admitted and executing, so they bound concurrent
    /// execution rather than queued calls.
    /// </summary>
    private readonly SemaphoreSlim _workers;
    private readonly IScheduledToolAdmission _admission;
    private readonly TimeProvider _time;
    /// <summary>
    /// In-process gates, one per profile, created on first use and kept for the scheduler's
    /// lifetime; each lets one unleased RunAsync at a time proceed for that profile.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _profiles =
        new(StringComparer.Ordinal);

    public DurableToolScheduler(
        IScheduledToolStore store,
        ToolSchedulerOptions options,
        IScheduledToolAdmission admission,
        TimeProvider? time = null,
        ToolSchedulerCapacity? capacity = null) {
        // Options are checked before any field is set, so a rejected configuration throws from the
        // constructor.
        options.Validate();
        _store = store;
        _options = options;
        _admission = admission;
        _time = time ?? TimeProvider.System;
        // When no capacity is passed, a new ToolSchedulerCapacity is built from the options, so
        // its queue and worker limits belong to this instance alone.
        capacity ??= new ToolSchedulerCapacity(options);
        _capacity = capacity.Queue;
        _workers = capacity.Workers;
    }

    public async Task<IReadOnlyList<ScheduledToolRecord>> RunAsync(
        ToolScheduleIdentity identity,
        IReadOnlyList<ToolScheduleRequest> calls,
        CancellationToken ct = default,
        ToolSchedulerBatchLease? batchLease = null) {
        Validate(identity, calls);
        // Sorting happens before any capacity or lease is taken, so a cyclic batch throws without
        // side effects.
        var ordered = TopologicalOrder(calls);
        // A batch lease replaces the gate and the store lease. It is therefore accepted only if
        // this scheduler issued it for the same profile and has not disposed it, and only for
        // reentrant calls with no dependencies or resource keys.
        if (batchLease is not null) {
            if (!ReferenceEquals(batchLease.Owner, this)
                || batchLease.Profile != identity.Profile
                || !batchLease.IsActive
                || calls.Any(c =>
                    !c.Capability.Reentrant
                    || c.Capability.DependsOnCallIds.Count > 0
                    || c.Capability.ResourceKeys.Count > 0))
                throw new InvalidOperationException(
                    "Incremental native batch only admits independent reviewed calls under its own live lease.");
        }

        var reserved = 0;
        SemaphoreSlim? profileGate = null;
        try {
            // Slots are taken without waiting. If the pool runs out midway, reserved still holds
            // the count already taken, and the outer finally returns exactly those. Example: 3
            // calls with 2 free slots reserve 2, throw, and release 2.
            while (reserved < calls.Count) {
                if (!_capacity.Wait(0))
                    throw new InvalidOperationException(
                        "Tool scheduler queue capacity exhausted; no new batch was dispatched.");
                reserved++;
            }
            profileGate = _profiles.GetOrAdd(identity.Profile, _ => new SemaphoreSlim(1));
            if (batchLease is null)
                await profileGate.WaitAsync(ct);
            try {
                // External per-profile exclusion is independent of the queue
                // lease: replaying the identical batch may queue rather than
                // dispatch twice, and the stateful reservation prevents budget
                // authority from counting the same operation twice.
                IAsyncDisposable? profileLease = batchLease is null
                    ? await _store.AcquireProfileLeaseAsync(identity.Profile, ct)
                    : null;
                try {
                    var accepted = new Dictionary<string, ScheduledToolRecord>(StringComparer.Ordinal);
                    foreach (var call in calls) {
                        // The ID hashes the identity with AuthorityReference cleared, together
                        // with the call ID. The same turn and call ID therefore give the same ID
                        // whatever authority reference is attached, and the arguments do not
                        // contribute.
                        var operationId = FileScheduledToolStore.Hash(System.Text.Json.JsonSerializer.Serialize(
                            new object[] { identity with { AuthorityReference = null }, call.CallId }));
                        // DeadlineUtc is fixed at registration, so time spent waiting behind other
                        // calls uses up the timeout.
                        var record = new ScheduledToolRecord {
                            OperationId = operationId,
                            Identity = identity,
                            CallId = call.CallId,
                            ToolId = call.ToolId,
                            ArgumentsReference = FileScheduledToolStore.Hash(
                                call.Arguments.ToJsonString()),
                            Capability = call.Capability,
                            State = ScheduledToolState.Queued,
                            UpdatedAtUtc = _time.GetUtcNow(),
                            DeadlineUtc = call.Capability.Timeout is { } timeout
                                ? _time.GetUtcNow() + timeout
                                : null
                        };
                        // The record the store returns, not the one built here, drives execution;
                        // RunOneAsync handles it being already terminal or Running.
                        accepted.Add(call.CallId, await _store.RegisterAsync(record, call.Arguments, ct));
                    }

                    var jobs = new Dictionary<string, Task<ScheduledToolRecord>>(StringComparer.Ordinal);
                    var scheduled = new List<Task<ScheduledToolRecord>>();
                    // The most recent non-reentrant job; each later reentrant call waits for it as
                    // a barrier.
                    Task<ScheduledToolRecord>? reentrant = null;
                    // Maps each resource key to the last job that claimed it, so calls sharing a
                    // key run one after another in topological order.
                    var locks = new Dictionary<string, Task<ScheduledToolRecord>>(
                        StringComparer.Ordinal);
                    // Walking in topological order means jobs[id] already exists for every
                    // dependency. Example: with A non-reentrant, then reentrant B and C, then
                    // non-reentrant D, B and C each wait only on A and may overlap, while D waits
                    // on A, B and C.
                    foreach (var call in ordered) {
                        var dependencies = call.Capability.DependsOnCallIds
                            .Select(id => jobs[id]).ToArray();
                        var ordering = new List<Task<ScheduledToolRecord>>();
                        if (!call.Capability.Reentrant)
                            ordering.AddRange(scheduled);
                        else if (reentrant is not null)
                            ordering.Add(reentrant);
                        foreach (var key in call.Capability.ResourceKeys)
                            if (locks.TryGetValue(key, out var previous))
                                ordering.Add(previous);
                        var acceptedRecord = accepted[call.CallId];
                        var job = RunOneAsync(acceptedRecord, call, dependencies, ordering, ct);
                        jobs.Add(call.CallId, job);
                        scheduled.Add(job);
                        if (!call.Capability.Reentrant)
                            reentrant = job;
                        foreach (var key in call.Capability.ResourceKeys)
                            locks[key] = job;
                    }
                    // Records come back in the caller's input order, not in execution order.
                    var records = await Task.WhenAll(
                        calls.Select(c => jobs[c.CallId]));
                    return records;
                } finally {
                    if (profileLease is not null)
                        await profileLease.DisposeAsync();
                }
            } finally {
                if (batchLease is null) profileGate.Release();
            }
        } finally {
            // Runs on every exit, including a capacity throw, so each slot taken is given back
            // once.
            if (reserved > 0) _capacity.Release(reserved);
        }
    }

    /// <summary>
    /// Takes the store's profile lease up front, so RunAsync calls given this lease skip the gate
    /// and lease acquisition. The lease stays held until the returned object is disposed.
    /// </summary>
    public async Task<ToolSchedulerBatchLease> OpenNativeBatchAsync(
        string profile, CancellationToken ct) {
        var owner = profile;
        var lease = await _store.AcquireProfileLeaseAsync(profile, ct);
        return new ToolSchedulerBatchLease(this, owner, lease);
    }

    private async Task<ScheduledToolRecord> RunOneAsync(
        ScheduledToolRecord record,
        ToolScheduleRequest call,
        Task<ScheduledToolRecord>[] dependencies,
        List<Task<ScheduledToolRecord>> ordering,
        CancellationToken ct) {
        // The linked source lets either the batch token or the call's own Cancellation stop this
        // call.
        using var invocationCancellation = CancellationTokenSource
            .CreateLinkedTokenSource(ct, call.Cancellation);
        ct = invocationCancellation.Token;
        // A record that is already terminal from an earlier run is not executed again; admission
        // only validates the replay.
        if (IsTerminal(record.State)) { await _admission.ValidateReplayAsync(record, ct); return record; }
        // A Running row means an earlier dispatch never recorded its outcome, so it becomes
        // Uncertain instead of being dispatched a second time.
        if (record.State == ScheduledToolState.Running) {
            return await SaveAsync(
                record,
                ScheduledToolState.Uncertain,
                new("Prior dispatch has no terminal receipt; inspect its outcome before retrying.",
                    true, true));
        }

        // Set right after the Running save and before Execute; it decides whether an exception is
        // recorded as Uncertain or as Cancelled/Failed.
        var dispatched = false;
        try {
            // Ordering predecessors are awaited only until they finish, whatever their outcome,
            // unlike the dependencies below.
            await Task.WhenAll(ordering).WaitAsync(ct);
            var prior = await Task.WhenAll(dependencies).WaitAsync(ct);
            // A dependency counts only if it is Completed with a result whose IsError is false; a
            // missing result also cancels this call.
            if (prior.Any(r => r.State != ScheduledToolState.Completed || r.Result?.IsError != false)) {
                return await SaveAsync(record, ScheduledToolState.Cancelled, new(
                    "Required tool dependency did not complete successfully.", true));
            }
            // Linked to ct, so the later ct checks can tell a caller stop apart from the deadline
            // firing.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (record.DeadlineUtc is { } at) {
                var remaining = at - _time.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                    throw new TimeoutException("Tool deadline expired while queued.");
                deadline.CancelAfter(remaining);
            }
            // The worker wait is bounded by the deadline, so a call can time out here and be
            // recorded as Cancelled before dispatch.
            await _workers.WaitAsync(deadline.Token);
            try {
                // With CancellationToken.None the delegate always starts once a worker is held,
                // and the finally below releases that worker.
                return await Task.Run(async () => {
                    await using var reservation = await _admission.AdmitAsync(record, deadline.Token);
                    deadline.Token.ThrowIfCancellationRequested();
                    // A stateful budget lease is marked dispatched before the Running save. It is
                    // completed with CancellationToken.None, so a late stop cannot skip settling
                    // the reservation.
                    if (reservation is IScheduledToolBudgetLease statefulReservation)
                        await statefulReservation.MarkDispatchedAsync(deadline.Token);
                    record = await SaveAsync(record, ScheduledToolState.Running, null);
                    dispatched = true;
                    var result = await call.Execute(deadline.Token);
                    if (reservation is IScheduledToolBudgetLease completedReservation)
                        await completedReservation.CompleteAsync(
                            result, CancellationToken.None);
                    // True when the tool was dispatched but its local process did not finish, the
                    // case where a stopped call may still have side effects.
                    var uncertainDispatchCancellation = result.WasDispatched
                        && !result.LocalProcessCompleted;
                    // A caller stop overrides the tool's outcome: the result is kept but marked as
                    // an error, and is saved as Uncertain or Cancelled.
                    if (ct.IsCancellationRequested)
                        return await SaveAsync(
                            record,
                            uncertainDispatchCancellation
                                ? ScheduledToolState.Uncertain
                                : ScheduledToolState.Cancelled,
                            result with {
                                IsError = true,
                                Content = "Cancelled tool result quarantined; inspect any side effect."
                            });
                    if (result.WasCancelled || result.TimedOut)
                        return await SaveAsync(
                            record,
                            uncertainDispatchCancellation
                                ? ScheduledToolState.Uncertain
                                : ScheduledToolState.Cancelled,
                            result with {
                                IsError = true,
                                Content = uncertainDispatchCancellation
                                    ? result.Content + " The outcome is uncertain; inspect any side effect before retrying."
                                    : result.Content
                            });
                    return await SaveAsync(
                        record,
                        result.IsError ? ScheduledToolState.Failed : ScheduledToolState.Completed,
                        result);
                }, CancellationToken.None);
            } finally {
                _workers.Release();
            }
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            // Before dispatch, a cancellation becomes Cancelled and other exceptions become
            // Failed; after dispatch, any exception becomes Uncertain. Example: an expired queued
            // deadline throws TimeoutException and is saved as Failed, with that type name in the
            // message.
            var cancelled = ex is OperationCanceledException;
            var budget = !dispatched
                ? ex as SydeTor.Abstractions.Budgets.MissionBudgetExceededException
                : null;
            return await SaveAsync(record,
                dispatched ? ScheduledToolState.Uncertain
                    : cancelled ? ScheduledToolState.Cancelled
                    : ScheduledToolState.Failed,
                new(dispatched
                     ? "Tool dispatch did not produce a durable, confirmed outcome; inspection required."
                     : cancelled
                        ? "Tool cancelled before dispatch."
                        : budget is not null ? "Refused for configured mission budget: " + budget.Message
                        : "Tool admission or execution failed: " + ex.GetType().Name,
                    true, dispatched));
        }
    }

    /// <summary>
    /// Replays a persisted batch only after a terminal outcome or explicit
    /// deterministic inspection. A live Running row is therefore demoted to
    /// Uncertain rather than being returned as though safely replayable.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledToolRecord>> ReconcileAsync(
        ToolScheduleIdentity identity, IScheduledToolOutcomeInspector inspector,
        CancellationToken ct = default) {
        // Reconciliation holds the same store profile lease that RunAsync takes, for the whole
        // pass.
        await using var profileLease = await _store.AcquireProfileLeaseAsync(identity.Profile, ct);
        var observed = await _store.ReadTurnAsync(identity, ct);
        var results = new List<ScheduledToolRecord>();
        foreach (var record in observed) {
            switch (record.State) {
                // Queued rows were never dispatched, so they can be closed as Cancelled without
                // inspection.
                case ScheduledToolState.Queued:
                    results.Add(await SaveAsync(
                        record,
                        ScheduledToolState.Cancelled,
                        new("Queued call belonged to a stopped host turn and was not dispatched.",
                            true)));
                    break;
                case ScheduledToolState.Running:
                case ScheduledToolState.Uncertain:
                    // A null report leaves the row Uncertain with a no-replay message; otherwise
                    // the report becomes the result, saved as Failed or Completed according to its
                    // IsError.
                    var report = await inspector.InspectAsync(record, ct);
                    results.Add(await SaveAsync(
                        record,
                        report is null ? ScheduledToolState.Uncertain
                        : report.IsError ? ScheduledToolState.Failed
                        : ScheduledToolState.Completed,
                        report ?? new(
                            "Outcome inspection could not establish completion; automatic replay is prohibited.",
                            true, true)));
                    break;
                default:
                    // Terminal rows are returned as stored.
                    results.Add(record);
                    break;
            }
        }
        return results;
    }

    private async Task<ScheduledToolRecord> SaveAsync(
        ScheduledToolRecord record, ScheduledToolState state, ScheduledToolResult? result) {
        // A caller-held stop signal must not prevent a dispatched call from
        // recording its terminal or uncertain outcome. Owner/version fencing
        // still rejects any contender with a different expectation.
        var next = record with {
            State = state,
            Result = result,
            UpdatedAtUtc = _time.GetUtcNow()
        };
        // The update must match record.Version; false means another writer advanced the row, and
        // execution stops with an exception.
        if (!await _store.UpdateAsync(next, record.Version, CancellationToken.None))
            throw new InvalidOperationException("Tool journal ownership changed; stop execution.");
        // The version is advanced locally by one, so the next SaveAsync on this record expects the
        // row just written.
        return next with { Version = record.Version + 1 };
    }

    /// <summary>
    /// Uncertain counts as terminal, so RunOneAsync returns such a record without executing it
    /// again.
    /// </summary>
    public static bool IsTerminal(ScheduledToolState state) =>
        state is ScheduledToolState.Completed or ScheduledToolState.Failed
              or ScheduledToolState.Cancelled or ScheduledToolState.Uncertain;

    private void Validate(
        ToolScheduleIdentity identity,
        IReadOnlyList<ToolScheduleRequest> calls) {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.Profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.Conversation);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.Turn);
        // Rejects oversized batches before any queue slot is reserved.
        if (calls.Count > _options.MaxQueuedCalls)
            throw new ArgumentException("Tool batch exceeds bounded queue capacity.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var call in calls) {
            ArgumentException.ThrowIfNullOrWhiteSpace(call.CallId);
            ArgumentException.ThrowIfNullOrWhiteSpace(call.ToolId);
            if (!ids.Add(call.CallId))
                throw new ArgumentException("Duplicate tool call ID in one batch.");
            if (call.Capability.Timeout is { } timeout &&
                timeout <= TimeSpan.Zero)
                throw new ArgumentException("Tool timeout must be positive.");
            if (call.Capability.ResourceKeys.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("Resource keys must be concrete host-owned names.");
        }
        // Checked after all IDs are collected, so a dependency may name a later call;
        // TopologicalOrder can then treat any stuck remainder as a cycle.
        if (calls.Any(call => call.Capability.DependsOnCallIds.Any(id => !ids.Contains(id))))
            throw new ArgumentException("Tool dependency must name a known call in this batch.");
    }

    /// <summary>
    /// Repeatedly takes the first pending call whose dependencies are all done, keeping input order
    /// among ready calls. Example: [B depends on A, A] gives A then B, and a call depending on
    /// itself never becomes ready, so it is reported as a cycle.
    /// </summary>
    private static IReadOnlyList<ToolScheduleRequest> TopologicalOrder(
        IReadOnlyList<ToolScheduleRequest> calls) {
        var pending = calls.ToList();
        var done = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<ToolScheduleRequest>(calls.Count);
        while (pending.Count > 0) {
            var index = pending.FindIndex(call =>
                call.Capability.DependsOnCallIds.All(done.Contains));
            if (index < 0)
                throw new ArgumentException("Tool dependency graph contains a cycle.");
            var call = pending[index];
            pending.RemoveAt(index);
            ordered.Add(call);
            done.Add(call.CallId);
        }
        return ordered;
    }
}
