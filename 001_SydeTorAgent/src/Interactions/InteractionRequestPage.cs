/*
 * Holds interaction requests in memory, grouped by trimmed partition key, and each partition is
 * guarded by its own lock. Creating a request validates and trims it, then deduplicates it by
 * caller request id. Each create or completion takes the partition's next cursor number and
 * appends the resulting snapshot to the partition's change log, which ReadChangesAsync pages
 * through in cursor order. Lookups and the pending list return the latest snapshot of each entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Agent.Interactions;
public sealed record InteractionRequestPage(IReadOnlyList<InteractionRequestSnapshot> Items, InteractionRequestCursor NextCursor, bool HasMore);
public sealed class InMemoryInteractionRequestStore : IInteractionRequestStore
{
    /// <summary>
    /// A partition is added only by CreateAsync; reads against an unknown partition return empty
    /// results and never create one.
    /// </summary>
    private readonly ConcurrentDictionary<string, PartitionState> _partitions = new(StringComparer.Ordinal); private readonly TimeProvider _time;
    /// <summary>
    /// Timestamps come from the supplied TimeProvider, so tests can fix the clock; without one the
    /// system clock is used.
    /// </summary>
    public InMemoryInteractionRequestStore(TimeProvider? timeProvider = null)=>_time=timeProvider??TimeProvider.System;
    /// <summary>
    /// Validation runs before normalization, and its length checks measure trimmed text. A repeated
    /// caller id whose normalized content serializes identically returns the first snapshot, with
    /// the same id and cursor, and adds no change. Otherwise the new entry starts Pending with
    /// CreatedUtc equal to UpdatedUtc, takes the next cursor (1 in a fresh partition), and is
    /// indexed by both keys.
    /// </summary>
    public Task<InteractionRequestSnapshot> CreateAsync(InteractionRequestCreate request, CancellationToken ct=default)
    { Validate(request); request=Normalize(request); ct.ThrowIfCancellationRequested(); var p=_partitions.GetOrAdd(request.PartitionKey.Trim(),_=>new()); lock(p.Sync){ if(p.ByCaller.TryGetValue(request.CallerRequestId.Trim(),out var ex)){ if(!Equivalent(ex.Create,request)) throw new InvalidOperationException("Caller request id '"+request.CallerRequestId+"' was reused with different content."); return Task.FromResult(ex.Snapshot);} var now=_time.GetUtcNow(); var c=++p.Cursor; var id=Guid.NewGuid().ToString("N"); var snap=Snapshot(id,request,InteractionRequestState.Pending,now,now,null,null,c); var entry=new Entry(request,snap); p.ById.Add(id,entry); p.ByCaller.Add(request.CallerRequestId.Trim(),entry); p.Changes.Add(snap); return Task.FromResult(snap);}}
    /// <summary>
    /// Both keys are trimmed before lookup. An unknown partition or id yields null rather than
    /// throwing.
    /// </summary>
    public Task<InteractionRequestSnapshot?> GetAsync(string partitionKey, string interactionId, CancellationToken ct=default){Validate(partitionKey,nameof(partitionKey));Validate(interactionId,nameof(interactionId));ct.ThrowIfCancellationRequested(); if(!_partitions.TryGetValue(partitionKey.Trim(),out var p))return Task.FromResult<InteractionRequestSnapshot?>(null); lock(p.Sync)return Task.FromResult<InteractionRequestSnapshot?>(p.ById.TryGetValue(interactionId.Trim(),out var e)?e.Snapshot:null);}
    public Task<InteractionRequestSnapshot?> GetByCallerIdAsync(string partitionKey, string callerRequestId, CancellationToken ct=default){Validate(partitionKey,nameof(partitionKey));Validate(callerRequestId,nameof(callerRequestId));ct.ThrowIfCancellationRequested(); if(!_partitions.TryGetValue(partitionKey.Trim(),out var p))return Task.FromResult<InteractionRequestSnapshot?>(null); lock(p.Sync)return Task.FromResult<InteractionRequestSnapshot?>(p.ByCaller.TryGetValue(callerRequestId.Trim(),out var e)?e.Snapshot:null);}
    /// <summary>
    /// The result is filtered and copied into an array under the lock, so later writes do not
    /// change it, and it is ordered by CreatedUtc.
    /// </summary>
    public Task<IReadOnlyList<InteractionRequestSnapshot>> ListPendingAsync(string partitionKey, InteractionRequestQuery? query=null, CancellationToken ct=default){Validate(partitionKey,nameof(partitionKey));ct.ThrowIfCancellationRequested(); if(!_partitions.TryGetValue(partitionKey.Trim(),out var p))return Task.FromResult<IReadOnlyList<InteractionRequestSnapshot>>(Array.Empty<InteractionRequestSnapshot>()); lock(p.Sync)return Task.FromResult<IReadOnlyList<InteractionRequestSnapshot>>(p.ById.Values.Select(e=>e.Snapshot).Where(s=>s.State==InteractionRequestState.Pending&&Matches(s,query)).OrderBy(s=>s.CreatedUtc).ToArray());}
    /// <summary>
    /// One extra item is fetched to detect more. For example, with cursors 1 to 5, after=1 and
    /// take=2, the fetch gets 2,3,4, the page is 2,3, NextCursor is 3 and HasMore is true. An empty
    /// page returns the given cursor unchanged.
    /// </summary>
    public Task<InteractionRequestPage> ReadChangesAsync(string partitionKey, InteractionRequestCursor after, int take=200, CancellationToken ct=default){Validate(partitionKey,nameof(partitionKey));if(after.Sequence<0)throw new ArgumentOutOfRangeException(nameof(after));if(take<1||take>1000)throw new ArgumentOutOfRangeException(nameof(take));ct.ThrowIfCancellationRequested();if(!_partitions.TryGetValue(partitionKey.Trim(),out var p))return Task.FromResult(new InteractionRequestPage(Array.Empty<InteractionRequestSnapshot>(),after,false));lock(p.Sync){var all=p.Changes.Where(s=>s.Cursor>after.Sequence).Take(take+1).ToArray();var page=all.Take(take).ToArray();var next=page.Length==0?after:new InteractionRequestCursor(page[^1].Cursor);return Task.FromResult(new InteractionRequestPage(page,next,all.Length>take));}}
    /// <summary>
    /// The completion is canonicalized against the entry's form fields before any comparison. A
    /// second equivalent completion returns the stored terminal snapshot, while a different one
    /// throws. Cancelled and Superseded map to their own states, and every other kind maps to
    /// Resolved. The new snapshot takes a fresh cursor and is appended, so the change log keeps
    /// both the Pending and the terminal versions.
    /// </summary>
    public Task<InteractionRequestSnapshot> CompleteAsync(string partitionKey, string interactionId, InteractionRequestCompletion completion, CancellationToken ct=default)
    {Validate(partitionKey,nameof(partitionKey));Validate(interactionId,nameof(interactionId));Validate(completion);ct.ThrowIfCancellationRequested(); if(!_partitions.TryGetValue(partitionKey.Trim(),out var p))throw new KeyNotFoundException("Interaction '"+interactionId+"' was not found."); lock(p.Sync){if(!p.ById.TryGetValue(interactionId.Trim(),out var e))throw new KeyNotFoundException("Interaction '"+interactionId+"' was not found."); completion=InteractionCompletionCanonicalizer.Canonicalize(completion,e.Snapshot.FormFields); if(e.Snapshot.State!=InteractionRequestState.Pending){ if(InteractionCompletionCanonicalizer.Equivalent(e.Snapshot.Resolution,completion))return Task.FromResult(e.Snapshot); throw new InvalidOperationException("Interaction '"+interactionId+"' already has a different terminal resolution.");} var state=completion.Kind==InteractionResolutionKind.Cancelled?InteractionRequestState.Cancelled:completion.Kind==InteractionResolutionKind.Superseded?InteractionRequestState.Superseded:InteractionRequestState.Resolved; var now=_time.GetUtcNow(); var updated=e.Snapshot with{State=state,UpdatedUtc=now,ResolvedUtc=now,Resolution=completion,Cursor=++p.Cursor}; e.Snapshot=updated; p.Changes.Add(e.Snapshot); return Task.FromResult(e.Snapshot);}}
    /// <summary>
    /// Optional ids that are blank become null. Choices and form fields are copied into new arrays.
    /// </summary>
    private static InteractionRequestSnapshot Snapshot(string id,InteractionRequestCreate r,InteractionRequestState s,DateTimeOffset c,DateTimeOffset u,DateTimeOffset? resolved,InteractionRequestCompletion? completion,long cursor)=>new(id,r.PartitionKey.Trim(),r.CallerRequestId.Trim(),r.Kind,s,r.IsBlocking,r.Title.Trim(),r.Prompt.Trim(),Trim(r.ThreadId),r.TurnId,Trim(r.ObjectiveId),Trim(r.AgentId),r.OwnerKind.Trim(),r.OwnerId.Trim(),r.Choices.ToArray(),r.FormFields.ToArray(),c,u,r.ExpiresUtc,resolved,completion,cursor){SteeringTarget=r.SteeringTarget};
    /// <summary>
    /// A null query matches everything. Each criterion that is not null must match exactly, and
    /// strings are compared ordinally.
    /// </summary>
    private static bool Matches(InteractionRequestSnapshot s,InteractionRequestQuery? q)=>q is null||((q.ThreadId is null||s.ThreadId==q.ThreadId)&&(q.ObjectiveId is null||s.ObjectiveId==q.ObjectiveId)&&(q.AgentId is null||s.AgentId==q.AgentId)&&(q.Kind is null||s.Kind==q.Kind)&&(q.IsBlocking is null||s.IsBlocking==q.IsBlocking));
#pragma warning disable IL2026,IL3050
    /// <summary>
    /// Two values count as equal when their JSON text, serialized from their runtime types, is
    /// identical.
    /// </summary>
    private static bool Equivalent(object? a,object? b)=>System.Text.Json.JsonSerializer.Serialize(a)==System.Text.Json.JsonSerializer.Serialize(b);
#pragma warning restore IL2026,IL3050
    /// <summary>
    /// Each choice and field is rebuilt with an empty with-expression into a new array, so the
    /// stored request shares no list with the caller.
    /// </summary>
    private static InteractionRequestCreate Normalize(InteractionRequestCreate r)=>r with{PartitionKey=r.PartitionKey.Trim(),CallerRequestId=r.CallerRequestId.Trim(),Title=r.Title.Trim(),Prompt=r.Prompt.Trim(),ThreadId=Trim(r.ThreadId),ObjectiveId=Trim(r.ObjectiveId),AgentId=Trim(r.AgentId),OwnerKind=r.OwnerKind.Trim(),OwnerId=r.OwnerId.Trim(),Choices=r.Choices.Select(c=>c with{}).ToArray(),FormFields=r.FormFields.Select(f=>f with{}).ToArray()};
    /// <summary>
    /// Null or whitespace-only values become null, and anything else is trimmed.
    /// </summary>
    private static string? Trim(string? value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim();
    /// <summary>
    /// The limits are 200 characters for partition, 300 for title, 4000 for prompt and 80 for owner
    /// kind, with 256 for caller id and owner id. At most 20 choices and 20 fields are allowed.
    /// </summary>
    private static void Validate(InteractionRequestCreate? r){ArgumentNullException.ThrowIfNull(r);QueuedChatCredentialPolicy.Validate(r);Validate(r.PartitionKey,nameof(r.PartitionKey),200);Validate(r.CallerRequestId,nameof(r.CallerRequestId));Validate(r.Title,nameof(r.Title),300);Validate(r.Prompt,nameof(r.Prompt),4000);Validate(r.OwnerKind,nameof(r.OwnerKind),80);Validate(r.OwnerId,nameof(r.OwnerId));if(r.Choices.Count>20||r.FormFields.Count>20)throw new ArgumentException("Interaction metadata is limited to 20 choices and 20 fields.");}
    /// <summary>
    /// The actor is limited to 200 characters, and at most 20 values are allowed.
    /// </summary>
    private static void Validate(InteractionRequestCompletion? c){ArgumentNullException.ThrowIfNull(c);Validate(c.Actor,nameof(c.Actor),200);if(c.Values.Count>20)throw new ArgumentException("A resolution is limited to 20 values.");}
    /// <summary>
    /// Length is measured after trimming, so "  abc  " passes a limit of 3.
    /// </summary>
    private static void Validate(string? value,string name,int max=256){ArgumentException.ThrowIfNullOrWhiteSpace(value,name);if(value.Trim().Length>max)throw new ArgumentException($"{name} cannot exceed {max} characters.",name);}
    /// <summary>
    /// Create keeps the normalized request for duplicate checks, and Snapshot is replaced on
    /// completion.
    /// </summary>
    private sealed class Entry(InteractionRequestCreate create,InteractionRequestSnapshot snapshot){public InteractionRequestCreate Create{get;}=create; public InteractionRequestSnapshot Snapshot{get;set;}=snapshot;}
    /// <summary>
    /// Every member is read and written under Sync. Cursor holds the last number issued, starting
    /// at 0. ById and ByCaller point to the same Entry. Changes stays in ascending cursor order
    /// because appends happen under the lock right after the increment.
    /// </summary>
    private sealed class PartitionState{public object Sync{get;}=new(); public long Cursor;public Dictionary<string,Entry> ById{get;}=new(StringComparer.Ordinal);public Dictionary<string,Entry> ByCaller{get;}=new(StringComparer.Ordinal);public List<InteractionRequestSnapshot> Changes{get;}=[];}
}
