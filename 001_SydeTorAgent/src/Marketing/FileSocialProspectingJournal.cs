/*
 * Keeps a JSON journal of social prospecting work, with one journal per saved browser connection
 * and account, guarded by an exclusive lock file. OpenAsync derives the file name, takes the lock,
 * loads or creates the state, freezes the assignment's plan and saves before returning. Callers
 * then save candidates, read work, reserve a follow before acting in the browser, and record the
 * outcome afterwards. Each method that changes the shared in-memory State rewrites the whole file
 * through SaveAsync. Disposing releases the lock without saving.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SydeTor.Agent.Marketing;

public sealed class FileSocialProspectingJournal:ISocialProspectingJournal,IAsyncDisposable
{
    public sealed record Event(Guid EntryId,SocialFollowState State,string Detail,DateTimeOffset At);
    /// <summary>
    /// The whole persisted document, which holds plans, entries, events and destinations for every
    /// assignment sharing this connection and account, each tagged or keyed by assignment id.
    /// </summary>
    public sealed class State
    { public Dictionary<Guid,SocialProspectingPlan> Assignments { get; set; } = []; public List<Entry> Entries { get; set; } = []; public List<Event> Events { get; set; } = [];
      public Dictionary<Guid,string> CrmDestinations { get; set; } = [];
      public Dictionary<Guid,string> BusinessDestinations { get; set; } = [];
    }
    public sealed class Entry { public Guid Id { get; set; } = Guid.NewGuid(); public Guid AssignmentId { get; set; } public SocialProspectEvidence Evidence { get; set; } = default!; public SocialFollowState State { get; set; } public string Detail { get; set; } = ""; public DateTimeOffset? DispatchedAt { get; set; } }
    readonly FileStream _lease; readonly string _path; readonly Guid _assignmentId; readonly SocialProspectingPlan _plan; readonly TimeProvider _clock; readonly State _state;
    FileSocialProspectingJournal(FileStream lease,string path,Guid id,SocialProspectingPlan plan,State state,TimeProvider clock){_lease=lease;_path=path;_assignmentId=id;_plan=plan;_state=state;_clock=clock;}
    public static async Task<FileSocialProspectingJournal> OpenAsync(string profileDirectory,string connectionId,Guid assignmentId,SocialProspectingPlan plan,CancellationToken ct=default,TimeProvider? clock=null)
    { plan.Validate(); if(!Guid.TryParseExact(connectionId,"D",out var conn)||conn==Guid.Empty||assignmentId==Guid.Empty)throw new ArgumentException("A saved browser connection and assignment id are required.");
      var root=Path.Combine(Path.GetFullPath(profileDirectory),"marketing","browser-jobs");Directory.CreateDirectory(root);
      // The file name is the hex SHA-256 of the connection id, a newline and the lowercased
      // account id, so every assignment for that pair shares one file. Opening the lock with
      // FileShare.None makes a second open of the same pair fail while this lease is held.
      var key=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(conn.ToString("D")+"\n"+plan.AccountId.ToLowerInvariant())));var path=Path.Combine(root,key+".json");var lease=new FileStream(Path.Combine(root,key+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
      try{State state;if(File.Exists(path)){if(new FileInfo(path).Length>16777216)throw new InvalidOperationException("Marketing journal needs archival; no actions were dispatched.");state=JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(path,ct))??throw new InvalidOperationException("Marketing journal is invalid; restore it before acting.");}else state=new State();
        // Plans are compared as serialized JSON, so a reused assignment id must carry identical
        // instructions. An identical plan passes, and TryAdd leaves the stored copy in place.
        if(state.Assignments.TryGetValue(assignmentId,out var old)&&JsonSerializer.Serialize(old)!=JsonSerializer.Serialize(plan))throw new InvalidOperationException("This assignment id already has different frozen instructions. Use a new assignment for a changed objective.");state.Assignments.TryAdd(assignmentId,plan);
        // Saving here persists the frozen plan before any work starts. On any failure the lease is
        // released before the exception propagates.
        var j=new FileSocialProspectingJournal(lease,path,assignmentId,plan,state,clock??TimeProvider.System);await j.SaveAsync(ct);return j;}catch{await lease.DisposeAsync();throw;}
    }
    /// <summary>
    /// Entries are filtered to this assignment, while the State they come from holds every
    /// assignment's entries.
    /// </summary>
    public IReadOnlyList<Entry> Entries=>[.. _state.Entries.Where(e=>e.AssignmentId==_assignmentId)];
    public Guid AssignmentId => _assignmentId;
    public bool IsBoundToDestination(string destination)=>_state.CrmDestinations.TryGetValue(_assignmentId,out var saved)&&saved==destination;
    public bool IsBoundToBusinessDestination(string destination)=>_state.BusinessDestinations.TryGetValue(_assignmentId,out var saved)&&saved==destination;
    /// <summary>
    /// The first binding wins. Later calls only report whether their destination matches the saved
    /// one.
    /// </summary>
    public async Task<bool> BindBusinessDestinationAsync(string destination,CancellationToken ct)
    {if(_state.BusinessDestinations.TryGetValue(_assignmentId,out var saved))return saved==destination;_state.BusinessDestinations.Add(_assignmentId,destination);await SaveAsync(ct);return true;}
    public async Task RecordBusinessOutcomeAsync(Guid id,SocialFollowOutcome outcome,bool reserved,CancellationToken ct)
    {var e=Entries.Single(x=>x.Id==id);if(reserved)e.DispatchedAt??=_clock.GetUtcNow();await RecordOutcomeAsync(id,outcome,ct);}
    /// <summary>
    /// Duplicates are checked across all assignments with a case-insensitive person id, so a person
    /// already saved under any assignment is skipped silently.
    /// </summary>
    public async Task SaveCandidateAsync(SocialProspectEvidence evidence,CancellationToken ct){if(_state.Entries.Any(e=>e.Evidence.Person.Id.Equals(evidence.Person.Id,StringComparison.OrdinalIgnoreCase)))return;var entry=new Entry{AssignmentId=_assignmentId,Evidence=evidence,State=SocialFollowState.Candidate,Detail="Observed public profile; exact bio phrases matched. No buying intent or messaging consent inferred."};_state.Entries.Add(entry);_state.Events.Add(new(entry.Id,entry.State,entry.Detail,_clock.GetUtcNow()));await SaveAsync(ct);}
    public Task<IReadOnlyList<SocialProspectWork>> ReadWorkAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<SocialProspectWork>>(Entries.Select(e=>new SocialProspectWork(e.Id,e.Evidence.Person.Id,e.State)).ToArray());
    /// <summary>
    /// A reservation requires follows to be enabled, a Candidate entry observed within the last
    /// seven days, and this assignment's Following count below MaxFollows. Fewer than three
    /// dispatches may fall on the current UTC date across the whole file; with three already
    /// dispatched today, the call returns false. The Dispatching state is saved before returning
    /// true, so a crash mid-dispatch leaves the entry out of Candidate and it is not reserved
    /// again.
    /// </summary>
    public async Task<bool> ReserveDispatchAsync(Guid id,CancellationToken ct){var entry=Entries.Single(e=>e.Id==id);var now=_clock.GetUtcNow();if(!_plan.FollowEnabled||entry.State!=SocialFollowState.Candidate||entry.Evidence.ObservedAt<now.AddDays(-7)||Entries.Count(e=>e.State==SocialFollowState.Following)>=_plan.MaxFollows||_state.Entries.Count(e=>e.DispatchedAt?.UtcDateTime.Date==now.UtcDateTime.Date)>=3)return false;entry.State=SocialFollowState.Dispatching;entry.DispatchedAt=now;entry.Detail="Follow reserved before browser dispatch.";_state.Events.Add(new(id,entry.State,entry.Detail,now));await SaveAsync(ct);return true;}
    public async Task RecordOutcomeAsync(Guid id,SocialFollowOutcome outcome,CancellationToken ct){var e=Entries.Single(x=>x.Id==id);e.State=outcome.State;e.Detail=outcome.Detail;_state.Events.Add(new(id,outcome.State,outcome.Detail,_clock.GetUtcNow()));await SaveAsync(ct);}
    /// <summary>
    /// Single throws when no entry matches. SaveCandidateAsync's deduplication keeps the matches to
    /// one.
    /// </summary>
    public Guid OperationIdFor(string targetId)=>_state.Entries.Single(e=>e.Evidence.Person.Id.Equals(targetId,StringComparison.OrdinalIgnoreCase)).Id;
    public async Task<bool> BindCrmDestinationAsync(string destination,CancellationToken ct)
    {if(_state.CrmDestinations.TryGetValue(_assignmentId,out var saved))return saved==destination;_state.CrmDestinations.Add(_assignmentId,destination);await SaveAsync(ct);return true;}
    /// <summary>
    /// The state is written to a unique temporary file with write-through and flushed to disk, then
    /// moved over the journal. Readers therefore see either the old or the new complete file. The
    /// finally block removes the temporary file only if the move did not happen.
    /// </summary>
    async Task SaveAsync(CancellationToken ct) { var tmp=_path+".pending-"+Guid.NewGuid().ToString("N");try{await using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){await JsonSerializer.SerializeAsync(s,_state,cancellationToken:ct);await s.FlushAsync(ct);s.Flush(true);}File.Move(tmp,_path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
    public ValueTask DisposeAsync()=>_lease.DisposeAsync();
}
