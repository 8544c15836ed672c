/*
 * Tracks one native image-generation turn through a stream of JSON notification frames and decides
 * whether its image outputs may be released. Observe passes each frame to ObserveCore. ObserveCore
 * admits only the bound thread and turn, rejects any frame that carries an id, allows a fixed set
 * of informational methods, and records the user echo and each imageGeneration start and
 * completion until turn/completed marks the job terminal. VerifyCompletedHistory then checks a
 * persisted thread response against what was observed. RequireCompleted returns images only after
 * both the terminal frame and that history check, and any exception latches _faulted so that every
 * later call refuses.
 */
using System.Text.Json;

namespace SydeTor.LlmRouting.Services;

public sealed class CodexImageJobObservation
{
    readonly string _threadId,_turnId;
    readonly int _maximumAcceptedOutputs;
    readonly string? _expectedPrompt;
    /// <summary>
    /// Holds completed images keyed by ordinal item id; an entry is added only on item/completed
    /// for an id already in _startedImages.
    /// </summary>
    readonly Dictionary<string,CodexImageJobOutput> _images=new(StringComparer.Ordinal);
    /// <summary>
    /// Holds image ids seen on item/started, and their count is capped by _maximumAcceptedOutputs;
    /// with the default of 1, a second distinct start throws.
    /// </summary>
    readonly HashSet<string> _startedImages=new(StringComparer.Ordinal);
    /// <summary>
    /// A valid turn/completed sets _terminal, any exception from Observe or VerifyCompletedHistory
    /// sets _faulted, and a successful history check sets _historyVerified.
    /// </summary>
    bool _terminal,_faulted,_historyVerified;
    /// <summary>
    /// Holds the id of the single started userMessage echo, whose matching completion sets
    /// _userEchoCompleted.
    /// </summary>
    string? _userEchoId;
    bool _userEchoCompleted;
    public CodexImageJobObservation(string threadId,string turnId,
        int maximumAcceptedOutputs=1,string? expectedPrompt=null){
        (_threadId,_turnId,_maximumAcceptedOutputs,_expectedPrompt)=
            (threadId,turnId,maximumAcceptedOutputs,expectedPrompt);
    }
    public void Observe(JsonElement frame){
        if(_faulted)
            throw new InvalidDataException("The image job needs inspection after an earlier protocol failure.");
        // Any exception, including a missing property during JsonElement access, latches the fault
        // before rethrowing, so no later frame can continue a half-checked stream.
        try{ObserveCore(frame);}catch{_faulted=true;throw;}
    }
    void ObserveCore(JsonElement frame){
        CodexImageJobProtocol.RequireId(_threadId);CodexImageJobProtocol.RequireId(_turnId);
        // This range is checked on every frame, so a value outside 1 to 3 faults the job on its
        // first frame rather than at construction.
        if(_maximumAcceptedOutputs is < 1 or > 3)
            throw new ArgumentOutOfRangeException("maximumAcceptedOutputs");
        // Frames without a method are ignored and leave no state behind.
        if(!frame.TryGetProperty("method",out JsonElement methodElement))return;
        // A method frame with an id asks this client to act, and the job never answers such
        // requests.
        if(frame.TryGetProperty("id",out _))
            throw new UnauthorizedAccessException("The image job requested an unapproved interactive action.");
        string method=methodElement.GetString()!;
        if(method=="error") throw new InvalidDataException("The native image job reported a protocol error.");
        if(method=="thread/started"){
            if(_terminal || frame.GetProperty("params").GetProperty("thread").GetProperty("id").GetString()!=_threadId)
                throw new UnauthorizedAccessException("An unadmitted thread was observed during the image job.");
            return;
        }
        if(method=="turn/started"){
            var p=frame.GetProperty("params");
            if(_terminal || p.GetProperty("threadId").GetString()!=_threadId
                || p.GetProperty("turn").GetProperty("id").GetString()!=_turnId)
                throw new UnauthorizedAccessException("An unadmitted turn was observed during the image job.");
            return;
        }
        // This is an allow-list: a method outside the three evidence methods and these
        // informational notifications throws, while informational ones return at the next check
        // without touching state.
        if(method is not("item/started" or "item/completed" or "turn/completed")
            && method is not("thread/status/changed" or "thread/readState/changed" or "item/reasoning/textDelta"
            or "thread/tokenUsage/updated" or "item/agentMessage/delta" or "turn/moderationMetadata"
            or "item/plan/delta" or "account/updated" or "guardianWarning" or "item/reasoning/summaryTextDelta"
            or "item/reasoning/summaryPartAdded" or "turn/plan/updated" or "deprecationNotice"
            or "model/verification" or "model/safetyBuffering/updated" or "account/rateLimits/updated"
            or "account/gatewayOAuth/changed" or "warning" or "configWarning" or "modelProvider/authRecoveryStarted" or "modelProvider/authRecoveryCompleted"))
            throw new UnauthorizedAccessException("The image job observed an unsupported native operation.");
        if(method is not("item/started" or "item/completed" or "turn/completed"))return;
        // After turn/completed is accepted, a further evidence method throws, though informational
        // notifications still pass above.
        if(_terminal)
            throw new InvalidDataException("Native work continued after its terminal image proof.");
        var parameters=frame.GetProperty("params");
        if(parameters.GetProperty("threadId").GetString()!=_threadId)
            throw new UnauthorizedAccessException("A different thread supplied image evidence.");
        if(method=="turn/completed"){
            var turn=parameters.GetProperty("turn");
            if(turn.GetProperty("id").GetString()!=_turnId || turn.GetProperty("status").GetString()!="completed"
                || turn.TryGetProperty("error",out JsonElement e) && e.ValueKind!=JsonValueKind.Null)
                throw new InvalidDataException("The image turn did not complete.");
            // An absent itemsView counts as full, and full items are cross-checked against the
            // recorded images; summary or notLoaded items may only be passive kinds.
            if(!turn.TryGetProperty("itemsView",out JsonElement view) || view.GetString()=="full")
                ValidateFullItems(turn,_expectedPrompt);
            else{
                string? shape=view.GetString();
                if(shape is not("summary" or "notLoaded"))
                    throw new InvalidDataException("Unknown native history shape.");
                foreach(var item in turn.GetProperty("items").EnumerateArray())
                    RequirePassive(item);
            }
            _terminal=true;return;
        }
        if(parameters.GetProperty("turnId").GetString()!=_turnId)
            throw new UnauthorizedAccessException("A different turn supplied image evidence.");
        var observedItem=parameters.GetProperty("item");
        // A userMessage is admitted only when a prompt was bound and the message matches it
        // exactly. Example: a start for u1 and then a completion for u1 passes, but a second
        // completion for u1 or a completion for u2 throws.
        if(observedItem.GetProperty("type").GetString()=="userMessage"){
            if(_expectedPrompt==null)
                throw new UnauthorizedAccessException("An unbound user instruction was observed.");
            RequireOriginalInput(observedItem,_expectedPrompt);
            string id=observedItem.GetProperty("id").GetString()!;CodexImageJobProtocol.RequireId(id);
            if(method=="item/started"){
                if(_userEchoId!=null)
                    throw new InvalidDataException("Another user instruction started in the image job.");
                _userEchoId=id;
            }else if(_userEchoCompleted || _userEchoId!=id)
                throw new InvalidDataException("The user instruction echo has no exact unique start.");
            else _userEchoCompleted=true;
            return;
        }
        // Any other non-image item must be agentMessage, reasoning or plan.
        if(observedItem.GetProperty("type").GetString()!="imageGeneration"){
            RequirePassive(observedItem);
            return;
        }
        string imageId=observedItem.GetProperty("id").GetString()!;CodexImageJobProtocol.RequireId(imageId);
        if(method=="item/started"){
            // Add returns false for a repeated start, and the count check enforces the output cap.
            if(!_startedImages.Add(imageId) || _startedImages.Count>_maximumAcceptedOutputs)
                throw new InvalidDataException("The image job exceeded its accepted-output contract.");
            return;
        }
        // A completion needs an earlier start for the same id and may be recorded only once;
        // ReadImage validates the item before TryAdd.
        if(!_startedImages.Contains(imageId) || !_images.TryAdd(imageId,ReadImage(observedItem)))
            throw new InvalidDataException("The native image completion has no unique admitted start.");
    }
    /// <summary>
    /// Returns a new array, so later changes to _images do not reach the caller.
    /// </summary>
    public IReadOnlyList<CodexImageJobOutput> RequireCompleted(){
        if(!_terminal || !_historyVerified || _faulted)
            throw new InvalidDataException("The image job has no complete terminal and persisted-history proof.");
        return _images.Values.ToArray();
    }

    /// <summary>
    /// Requires the persisted thread history for the exact completed
    /// lifecycle before any image is handed out.
    /// </summary>
    public void VerifyCompletedHistory(JsonElement response,string expectedPrompt){
        // This can run only once, after a terminal frame and before any fault.
        if(_faulted || !_terminal || _historyVerified)
            throw new InvalidDataException("This job has no unverified terminal history.");
        try{
            var thread=response.GetProperty("thread");
            var turns=thread.GetProperty("turns");
            if(thread.GetProperty("id").GetString()!=_threadId || turns.GetArrayLength()!=1)
                throw new UnauthorizedAccessException("The persisted image thread is not this exact one-turn job.");
            var turn=turns[0];
            // Unlike the live frame, a present itemsView here must be full.
            if(turn.GetProperty("id").GetString()!=_turnId
                || turn.GetProperty("status").GetString()!="completed"
                || turn.TryGetProperty("itemsView",out JsonElement view) && view.GetString()!="full"
                || turn.TryGetProperty("error",out JsonElement e) && e.ValueKind!=JsonValueKind.Null)
                throw new InvalidDataException("The exact image turn has no full completed persisted history.");
            // Compares against the prompt argument, not the constructor's _expectedPrompt.
            ValidateFullItems(turn,expectedPrompt);_historyVerified=true;
        }catch{_faulted=true;throw;}
    }
    /// <summary>
    /// Each persisted imageGeneration is re-read and must compare equal, using the != operator, to
    /// the output recorded for its id. Repeated persisted ids throw.
    /// </summary>
    void ValidateFullItems(JsonElement turn,string? expectedPrompt){
        var persisted=new HashSet<string>(StringComparer.Ordinal);int userInputs=0;
        foreach(var item in turn.GetProperty("items").EnumerateArray()){
            if(item.GetProperty("type").GetString()=="imageGeneration"){
                var evidence=ReadImage(item);
                if(!persisted.Add(evidence.ItemId) || !_images.TryGetValue(evidence.ItemId,out var observed)
                    || evidence!=observed)
                    throw new InvalidDataException("Persisted image evidence differs from the exact completed item.");
            }else if(item.GetProperty("type").GetString()=="userMessage" && expectedPrompt!=null){
                RequireOriginalInput(item,expectedPrompt);
                // Exactly one matching userMessage is allowed, and if a live echo started it must
                // also have completed.
                if(++userInputs!=1 || (_userEchoId!=null && !_userEchoCompleted))
                    throw new InvalidDataException("The persisted image job has different or additional instructions.");
            }else RequirePassive(item);
        }
        // At least one image is required, and persisted ids must equal both the completed ids and
        // the started ids. Example: if {a, b} started but only a completed, persisted can be at
        // most {a}, which differs from the started set and throws.
        if(persisted.Count==0 || !persisted.SetEquals(_images.Keys) || !_startedImages.SetEquals(persisted)
            || expectedPrompt!=null && userInputs!=1)
            throw new InvalidDataException("The image job has an incomplete native item history.");
    }
    void RequireOriginalInput(JsonElement item,string prompt){
        var content=item.GetProperty("content");
        // clientId must equal CodexImageJobProtocol.ClientInputId of this thread, and content must
        // be a single text part whose text is ordinally equal to the prompt.
        if(!item.TryGetProperty("clientId",out var clientId)
            || clientId.GetString()!=CodexImageJobProtocol.ClientInputId(_threadId)
            || content.GetArrayLength()!=1
            || content[0].GetProperty("type").GetString()!="text"
            || content[0].GetProperty("text").GetString()!=prompt)
            throw new InvalidDataException("The native input differs from this image job's exact original prompt.");
    }
    CodexImageJobOutput ReadImage(JsonElement item){
        // The status must be completed, failure must be absent or null, and inputImages must be
        // absent, null or empty.
        if(item.GetProperty("status").GetString()!="completed"
            || item.TryGetProperty("failure",out var failure) && failure.ValueKind!=JsonValueKind.Null
            || item.TryGetProperty("inputImages",out var refs)
            && refs.ValueKind!=JsonValueKind.Null && refs.GetArrayLength()!=0)
            throw new InvalidDataException("The image did not complete as original generation without local references.");
        string id=item.GetProperty("id").GetString()!;CodexImageJobProtocol.RequireId(id);
        // A savedPath or result that is not a string is treated as null.
        string? savedPath=item.TryGetProperty("savedPath",out var saved)
            && saved.ValueKind==JsonValueKind.String?saved.GetString():null;
        string? result=item.TryGetProperty("result",out var resultElement)
            && resultElement.ValueKind==JsonValueKind.String?resultElement.GetString():null;
        // At least one reference is required: a non-whitespace savedPath or a non-empty result.
        // Example: a savedPath of spaces with an empty result fails, while a null savedPath with
        // result "abc" passes.
        if(savedPath?.Length > 32767 || result?.Length > 16777216
            || string.IsNullOrWhiteSpace(savedPath) && string.IsNullOrEmpty(result))
            throw new InvalidDataException("The image has no bounded supported original-byte reference.");
        return new(_threadId,_turnId,id,savedPath,result);
    }
    static void RequirePassive(JsonElement item){
        string type=item.GetProperty("type").GetString()!;
        if(type is not("agentMessage" or "reasoning" or "plan"))
            throw new UnauthorizedAccessException("The image job attempted another kind of work.");
    }
}
