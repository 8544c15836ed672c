using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Tracks tool calls while they wait for their execution slot. Each call id is
/// registered once with the progress broker and reported as queued; repeated
/// registration returns the same token.
/// </summary>
internal sealed class QueuedToolProgress:IDisposable{
    IAgentToolProgressBroker? broker;
    CancellationToken parent;
    readonly Dictionary<string,(CancellationTokenSource Source,IDisposable? Track)> _calls;

    public QueuedToolProgress(IAgentToolProgressBroker? broker,CancellationToken parent){
        this.broker=broker;this.parent=parent;
        _calls=new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Registers the call and returns the token the handler uses, linked to the
    /// run's cancellation only.
    /// </summary>
    public CancellationToken Register(ToolUsePart call){
        // A repeated id gets the same token and is neither tracked nor reported again.
        if(_calls.TryGetValue(call.Id,out var existing))
            return existing.Source.Token;
        var source=CancellationTokenSource.CreateLinkedTokenSource(parent);
        // Queued-call tracking places no deadline pressure on the model (nothing is
        // running yet).
        var track=broker?.Track(call.Id,call.Name,source,Timeout.InfiniteTimeSpan);
        _calls.Add(call.Id,(source,track));
        broker?.Report(call.Id,"Queued — waiting for its execution slot or evidence.");
        return source.Token;
    }

    /// <summary>Token registered for the call id.</summary>
    public CancellationToken Token(string id)=>_calls[id].Source.Token;

    public void Dispose(){
        foreach(var (source,track) in _calls.Values){
            // The tracking handle goes first, before the source it was given is disposed.
            track?.Dispose();
            source.Dispose();
        }
    }
}
