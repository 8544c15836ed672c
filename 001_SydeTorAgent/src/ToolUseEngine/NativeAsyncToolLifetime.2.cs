/*
 * Runs native async tool jobs under one cancellation source linked to the caller's token. The
 * first OpenAsync creates the scheduler and a batch lease. Jobs are registered by id, and
 * WaitAsync awaits them all and then releases the batch. DisposeAsync cancels, awaits the jobs,
 * releases the batch and disposes the source, with each step in a finally so later steps still run
 * if an earlier one throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.ToolUseEngine;

internal sealed class NativeAsyncToolLifetime : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop;
    private readonly Dictionary<string, Task> _jobs;
    private DurableToolScheduler? _scheduler;
    private ToolSchedulerBatchLease? _batch;

    public NativeAsyncToolLifetime(CancellationToken parent)
    {
        _stop = CancellationTokenSource.CreateLinkedTokenSource(parent);
        _jobs = new Dictionary<string, Task>(StringComparer.Ordinal);
    }

    public async Task<(DurableToolScheduler Scheduler, ToolSchedulerBatchLease Batch)>
        OpenAsync(Func<DurableToolScheduler> create, string profile)
    {
        // After the first call, the create delegate and profile are ignored. Once WaitAsync clears
        // the batch, the next call opens a fresh batch on the same scheduler.
        _scheduler ??= create();
        _batch ??= await _scheduler.OpenNativeBatchAsync(profile, _stop.Token);
        return (_scheduler, _batch);
    }

    public CancellationToken Token => _stop.Token;
    public bool Contains(string id) => _jobs.ContainsKey(id);
    public bool HasJobs => _jobs.Count > 0;
    public void Add(string id, Task job)
    {
        // Ids compare ordinally. On a duplicate, the first job stays registered and the call
        // throws.
        if (!_jobs.TryAdd(id, job))
            throw new InvalidDataException("Duplicate native async call.");
    }

    public async Task WaitAsync()
    {
        // Jobs are never removed, so HasJobs stays true afterwards. If any job faults, WhenAll
        // rethrows before the batch is released, leaving DisposeAsync to release it.
        await Task.WhenAll(_jobs.Values);
        if (_batch is not null) await _batch.DisposeAsync();
        _batch = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets jobs that watch Token stop before they are awaited.
        try { await _stop.CancelAsync(); } finally
        {
            try { await Task.WhenAll(_jobs.Values); }
            finally { try { if (_batch is not null) await _batch.DisposeAsync(); } finally { _stop.Dispose(); } }
        }
    }
}
