/*
 * Tracks the native async tool jobs of one turn under a cancellation source linked to the caller's
 * token. A scheduler and its native batch are opened lazily on first use and reused after that,
 * and the job ids must be unique.
 */
using SydeTor.Abstractions.LlmRouting;
using System.IO;
namespace SydeTor.Agent.ToolUseEngine;
internal sealed class NativeAsyncToolLifetime:IAsyncDisposable
{
 readonly CancellationTokenSource _stop;readonly Dictionary<string,Task> _jobs; DurableToolScheduler?_scheduler;ToolSchedulerBatchLease?_batch;
 public NativeAsyncToolLifetime(CancellationToken parent){_stop=CancellationTokenSource.CreateLinkedTokenSource(parent);_jobs=new(StringComparer.Ordinal);}
 public async Task<(DurableToolScheduler Scheduler,ToolSchedulerBatchLease Batch)> OpenAsync(Func<DurableToolScheduler> create,string profile)
 {
  _scheduler??=create(); _batch??=await _scheduler.OpenNativeBatchAsync(profile,_stop.Token);
  return (_scheduler,_batch);
 }
 public CancellationToken Token=>_stop.Token;
 public bool Contains(string id)=>_jobs.ContainsKey(id);public bool HasJobs=>_jobs.Count>0;
 public void Add(string id,Task job){if(!_jobs.TryAdd(id,job))throw new InvalidDataException("Duplicate native async call.");}
 /// <summary>
 /// The batch is cleared after disposal, so a later OpenAsync opens a new batch on the same
 /// scheduler.
 /// </summary>
 public async Task WaitAsync(){await Task.WhenAll(_jobs.Values);if(_batch is not null){await _batch.DisposeAsync();_batch=null;}}
 /// <summary>
 /// The steps run in order: cancel, wait for the jobs, release the batch, then dispose the source.
 /// The nested finally blocks make each step run even when an earlier one throws, for example
 /// because a job faulted.
 /// </summary>
 public async ValueTask DisposeAsync(){try{await _stop.CancelAsync();}finally{try{await Task.WhenAll(_jobs.Values);}finally{try{if(_batch is not null)await _batch.DisposeAsync();}finally{_stop.Dispose();}}}}
}
