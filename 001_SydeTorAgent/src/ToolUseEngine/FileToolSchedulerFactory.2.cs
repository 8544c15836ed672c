/*
 * Creates a file-backed durable tool scheduler for each agent session, with its journal in a
 * directory chosen by the supplied delegate. Each Create may also start a background prune of old
 * journal entries for that directory. The prune is throttled through a process-wide map of last
 * sweep times, so a directory is swept at most about once a day. Schedulers from one factory share
 * one capacity object and an admission policy that lets every call through at once.
 */
using SydeTor.Agent.Catalog;
using System.Collections.Concurrent;
namespace SydeTor.Agent.ToolUseEngine;
public sealed class FileToolSchedulerFactory : IToolSchedulerFactory
{
 private static readonly TimeSpan SweepInterval=TimeSpan.FromDays(1);
 /// <summary>
 /// Static, so every factory instance shares this throttle; keys are full paths compared without
 /// regard to case.
 /// </summary>
 private static readonly ConcurrentDictionary<string,DateTimeOffset> LastSwept=new(StringComparer.OrdinalIgnoreCase);
 private Func<AgentSession,string> directoryFor;private IToolJournalProtector protector;
 private readonly ToolSchedulerOptions _options;private readonly ToolSchedulerCapacity _capacity;
 public FileToolSchedulerFactory(Func<AgentSession,string> directoryFor,IToolJournalProtector protector,ToolSchedulerOptions? options=null){this.directoryFor=directoryFor;this.protector=protector;_options=options??new();_capacity=new(options??new());}
 public bool NativeAsyncEnabled=>_options.EnableNativeAsync;
 public DurableToolScheduler Create(AgentSession session)
 {
  var directory=directoryFor(session);
  Directory.CreateDirectory(directory);
  var store=new FileScheduledToolStore(directory,protector,
   communicationUserInitiated:session.TurnContext?.CommunicationScopeUserInitiated==true);
  var root=Path.GetFullPath(directory);
  var now=DateTimeOffset.UtcNow;
  // A sweep starts when the directory was never seen or its last sweep is a day or more old. The
  // time is recorded before the sweep runs, so a prune that fails still waits a full day before
  // the next try.
  if(!LastSwept.TryGetValue(root,out var previous)||now-previous>=SweepInterval)
  {
   LastSwept[root]=now;
   // Not awaited. With a 7-day retention, a sweep at time T prunes entries that finished before T
   // minus 7 days.
   _=SweepAsync(new FileScheduledToolStore(directory,protector),now-_options.JournalRetention);
  }
  return new DurableToolScheduler(store,_options,ImmediateAdmission.Instance,capacity:_capacity);
 }
 private static async Task SweepAsync(FileScheduledToolStore store,DateTimeOffset finishedBefore)
 {
  // Any exception is caught and dropped, so a failed prune never reaches the caller of Create.
  try{await Task.Run(()=>store.PruneAsync(finishedBefore,CancellationToken.None)).ConfigureAwait(false);}catch(Exception){}
 }
 private sealed class ImmediateAdmission:IScheduledToolAdmission
 {
  public static readonly ImmediateAdmission Instance=new();
  /// <summary>
  /// Every call is admitted at once with one shared lease whose disposal does nothing.
  /// </summary>
  public Task<IAsyncDisposable> AdmitAsync(ScheduledToolRecord call,CancellationToken ct)=>Task.FromResult<IAsyncDisposable>(Lease.Instance);
  private sealed class Lease:IAsyncDisposable
  {
   public static readonly Lease Instance=new();
   public ValueTask DisposeAsync()=>ValueTask.CompletedTask;
  }
 }
}
