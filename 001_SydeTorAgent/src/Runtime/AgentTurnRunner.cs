using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Orchestrates a single user turn end-to-end:
///   1. Resolve the profile (persisted snapshot or live, or override).
///   2. Append the user message and create an assistant-streaming turn row.
///   3. Load the session transcript and build the system prompt with injected context.
///   4. Drive the ToolUseEngine, mapping engine events → TurnEvents.
///   5. Persist new transcript messages and finalise the assistant turn row.
///
/// The runner exposes a single streaming API so the hosting layer can forward
/// events as they arrive.
/// </summary>
public sealed class AgentTurnRunner : IAgentTurnRunner
{
    private readonly IProfileResolver _profileResolver;
    private readonly IConversationStore _conversations;
    private readonly IAgentSessionStore _sessionStore;
    private readonly IToolUseAgentEngine _engine;
    private readonly ITurnEventMapper _mapper;
    private readonly IContextInjectorRegistry _injectors;
    private readonly IPermissionBroker _permissions;
    private readonly IAgentToolRouter _toolRouter;
    private readonly IInjectorListProvider? _injectorList;
    private readonly IAgentTelemetrySink? _telemetry;
    private readonly IReadOnlyList<IAgentTurnMetadataExtractor> _metadataExtractors;
    private readonly IReadOnlyList<IAgentTurnCompletionHandler> _completionHandlers;
    private readonly ICurrentTurnContextAccessor? _turnContext;
    private readonly ILogger<AgentTurnRunner> _logger;

    /// <summary>
    /// Required services are stored as given, while optional ones are defaulted here: a missing
    /// router becomes a NoopAgentToolRouter, and missing extractor or handler sequences become
    /// empty lists. The injector list, telemetry sink and turn-context accessor stay null and are
    /// checked at each use.
    /// </summary>
    public AgentTurnRunner(
        IProfileResolver profileResolver,
        IConversationStore conversations,
        IAgentSessionStore sessionStore,
        IToolUseAgentEngine engine,
        ITurnEventMapper mapper,
        IContextInjectorRegistry injectors,
        IPermissionBroker permissions,
        ILogger<AgentTurnRunner> logger,
        IAgentToolRouter? toolRouter = null,
        IInjectorListProvider? injectorList = null,
        IAgentTelemetrySink? telemetry = null,
        IEnumerable<IAgentTurnMetadataExtractor>? metadataExtractors = null,
        ICurrentTurnContextAccessor? turnContext = null,
        IEnumerable<IAgentTurnCompletionHandler>? completionHandlers = null)
    {
        _profileResolver = profileResolver;
        _conversations = conversations;
        _sessionStore = sessionStore;
        _engine = engine;
        _mapper = mapper;
        _injectors = injectors;
        _permissions = permissions;
        _toolRouter = toolRouter ?? new NoopAgentToolRouter();
        _injectorList = injectorList;
        _telemetry = telemetry;
        _metadataExtractors = metadataExtractors?.ToList() ?? [];
        _completionHandlers = completionHandlers?.ToList() ?? [];
        _turnContext = turnContext;
        _logger = logger;
    }

    /// <summary>
    /// Streams one turn as events. A failure while preparing yields a single TurnErrored and no
    /// TurnStarted. Otherwise it yields TurnStarted, then mapped engine events with permission
    /// requests woven in, then persists results and records telemetry once the engine stream ends.
    /// </summary>
    public async IAsyncEnumerable<TurnEvent> RunAsync(
        AgentTurnRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Normalising a missing scope to None lets every later read of CommunicationScope.Kind and
        // Authority skip null checks.
        request = request with { CommunicationScope = request.CommunicationScope ?? AgentCommunicationScope.None };
        // This id is a fresh GUID rendered as 32 hex digits with no hyphens, and it tags streamed
        // events and telemetry. It is separate from the durable turnRow.Id, which the session and
        // injectors receive.
        var turnId = Guid.NewGuid().ToString("N");
        var started = DateTime.UtcNow;

        // These locals are declared outside the try because C# forbids yield return inside a try
        // that has a catch. Preparation records its outcome here and the result is checked after
        // the catch.
        ResolvedProfile? resolved = null;
        ChatTurnInfo? turnRow = null;
        List<ChatMessage>? transcript = null;
        string? systemPrompt = null;
        string? prepError = null;

        try
        {
            resolved = await _profileResolver.ResolveAsync(request.ConversationId, request.ProfileIdOverride, ct);

            // Persist the resolved attachments with the durable user turn row.
            var turnImages = request.EffectiveImages;
            var turnFiles = request.EffectiveFiles;
            // The user turn row is written before the transcript loads and the prompt is built, so
            // its Id can be handed to the context injectors as the durable turn id.
            turnRow = await _conversations.AppendUserTurnAsync(
                request.ConversationId, request.UserMessage, turnImages, turnFiles, ct);

            transcript = await _sessionStore.LoadAsync(request.ConversationId, ct);
            systemPrompt = await BuildSystemPromptAsync(resolved, request, turnRow.Id, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to prepare turn for conversation {Conv}.", request.ConversationId);
            prepError = $"Could not start the turn: {ex.Message}";
        }

        // If preparation threw, prepError is set and the other values may still be null. Either
        // case ends the stream with one error event, using a generic message when no exception
        // text exists.
        if (prepError is not null || resolved is null || turnRow is null || transcript is null || systemPrompt is null)
        {
            yield return new TurnErrored(turnId, prepError ?? "Turn preparation failed.", null);
            yield break;
        }

        // The mapping context reuses this turn's id, the resolved snapshot's identity and the
        // start time for every event the mapper produces.
        var mappingContext = new TurnMappingContext(turnId, resolved.Snapshot.Id, resolved.Snapshot.Name, started);

        // Per-request provider/model overrides apply for THIS turn only —
        // never persisted on the conversation. Fall back to the resolved
        // profile for anything not overridden.
        var routeBothOverridden = !string.IsNullOrWhiteSpace(request.ProviderOverride)
                                  && !string.IsNullOrWhiteSpace(request.ModelOverride);
        // Partial means exactly one of the two overrides is non-blank. For example, a provider
        // override of "p" with a blank model gives UserRequestPartial, provider "p", and the
        // snapshot's own model. With no overrides the snapshot's provenance is kept.
        var routeOnlyOverridden = !routeBothOverridden
                                  && (!string.IsNullOrWhiteSpace(request.ProviderOverride)
                                      || !string.IsNullOrWhiteSpace(request.ModelOverride));
        var effectiveProfile = resolved.Snapshot with
        {
            Provider = string.IsNullOrWhiteSpace(request.ProviderOverride) ? resolved.Snapshot.Provider : request.ProviderOverride,
            Model = string.IsNullOrWhiteSpace(request.ModelOverride) ? resolved.Snapshot.Model : request.ModelOverride,
            RouteProvenance = routeBothOverridden
                ? SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance.UserRequestBoth
                : routeOnlyOverridden
                    ? SydeTor.Abstractions.LlmRouting.LlmOverrideProvenance.UserRequestPartial
                    : resolved.Snapshot.RouteProvenance,
        };

        // The router is given the effective profile, so it sees any overridden provider or model
        // rather than the persisted ones.
        var toolRoute = RouteTools(request, effectiveProfile, resolved.Tools);
        // A new CurrentTurnToolAccessState is created for each run, so access state is never
        // shared between turns.
        var turnToolContext = new CurrentTurnContext(
            request.ConversationId,
            turnRow.Id,
            resolved.Snapshot.Id,
            effectiveProfile.Provider,
            effectiveProfile.Model,
            request.AllowedSourceAccountIds,
            request.UserMessage,
            new CurrentTurnToolAccessState(),
            request.CommunicationScope.Kind,
            request.CommunicationScope.Authority,
            request.CommunicationScopeUserInitiated);

        // The session's profile has its prompt replaced by the built prompt, which includes any
        // injected context. TurnId is the durable row id in hex form, not turnId. The loaded
        // transcript list itself is handed over, so anything added to it during the run becomes
        // the delta persisted afterwards.
        var session = new AgentSession
        {
            ConversationId = request.ConversationId,
            TurnId = turnRow.Id.ToString("N"),
            UserRequestAuthorized = request.CommunicationScopeUserInitiated,
            Profile = effectiveProfile with { SystemPrompt = systemPrompt },
            Transcript = transcript,
            Tools = toolRoute.Tools,
            TurnContext = turnToolContext,
            ActiveObjectRef = request.ActiveObjectRef,
            ObjectViewProvider = request.ObjectViewProvider,
            ObjectRuleEvaluator = request.ObjectRuleEvaluator,
        };

        yield return new TurnStarted(turnId, effectiveProfile.Id, effectiveProfile.Name);

        // Subscribe to permission requests for the lifetime of this turn.
        var pendingPermissions = new ConcurrentQueue<PendingPermissionRequest>();
        // Requests may arrive on other threads while this iterator is awaiting, so the callback
        // only enqueues into a concurrent queue. The queue is drained from the loop below, where
        // yielding is allowed.
        var permDisposable = _permissions.Subscribe(pendingPermissions.Enqueue);

        try
        {
            // Messages at or beyond this index after the run are the new transcript delta that
            // PersistTurnResultsAsync appends to the session store.
            var preRunCount = transcript.Count;
            var finalTextBuilder = new StringBuilder();
            var reasoningBuilder = new StringBuilder();
            var didError = false;
            var toolCallCount = 0;
            var toolErrorCount = 0;
            var completedToolCalls = new List<ToolCallCompleted>();
            var imagesForMessage = request.EffectiveImages;
            var filesForMessage = request.EffectiveFiles;
            ChatMessage userMessage;
            // For example, text "hi" with one file and two images produces four parts: the text,
            // the file rendered as a fenced text block, then both images. The capacity covers
            // every attachment plus one text part.
            if (imagesForMessage.Count > 0 || filesForMessage.Count > 0)
            {
                var parts = new List<ChatContentPart>(imagesForMessage.Count + filesForMessage.Count + 1);
                // An empty message is omitted, so an attachment-only turn carries no blank text
                // part.
                if (!string.IsNullOrEmpty(request.UserMessage))
                {
                    parts.Add(new TextPart(request.UserMessage));
                }
                // Inline text attachments so the model can read their content
                // without needing a tool round-trip.
                foreach (var f in filesForMessage)
                {
                    parts.Add(new TextPart($"[Attached file: {f.FileName} ({f.MediaType})]\n```\n{f.TextContent}\n```"));
                }
                foreach (var img in imagesForMessage)
                {
                    parts.Add(new ImagePart(img.Base64Data, img.MediaType));
                }
                userMessage = new ChatMessage(ChatRole.User, parts);
            }
            else
            {
                userMessage = ChatMessage.Text(ChatRole.User, request.UserMessage);
            }

            // The previous ambient context is saved and restored in the finally below, so an outer
            // turn context survives this run even when the engine throws or the consumer stops
            // early.
            var previousCurrentTurn = _turnContext?.Current;
            if (_turnContext is not null)
                _turnContext.Current = turnToolContext;

            try
            {
                // The enumerator is driven by hand instead of with await foreach, so permission
                // requests can be flushed while MoveNextAsync is still pending.
                var engineStream = _engine.RunAsync(session, userMessage, ct).GetAsyncEnumerator(ct);
                try
                {
                    while (true)
                    {
                        // Converting to a Task lets the pending move take part in Task.WhenAny and
                        // be awaited more than once.
                        var engineNext = engineStream.MoveNextAsync().AsTask();
                        // Every 100 ms without an engine item, queued permission requests are
                        // emitted. This way a request raised mid-step reaches the consumer before
                        // the engine's next event exists.
                        while (!engineNext.IsCompleted)
                        {
                            while (pendingPermissions.TryDequeue(out var pendingRequest))
                            {
                                yield return new PermissionRequested(
                                    turnId, pendingRequest.RequestId, pendingRequest.SkillId,
                                    pendingRequest.SkillName, pendingRequest.FunctionName,
                                    pendingRequest.Permissions, pendingRequest.PermissionLevels);
                            }

                            // The delay ignores the token so that it never throws. Cancellation is
                            // instead checked explicitly just below.
                            var winner = await Task.WhenAny(engineNext, Task.Delay(100, CancellationToken.None));
                            if (ReferenceEquals(winner, engineNext))
                                break;
                            if (!ct.IsCancellationRequested)
                                continue;

                            // Give the engine a bounded chance to observe the
                            // cancellation before surfacing it.
                            await SettleQuietlyAsync(engineNext, TimeSpan.FromSeconds(10));
                            // Once the engine has settled or ten seconds have passed, this throws
                            // OperationCanceledException whether or not the pending move finished.
                            ct.ThrowIfCancellationRequested();
                        }

                        // Awaiting here returns false at the end of the stream and rethrows any
                        // exception the engine raised.
                        var hasMore = await engineNext;
                        if (!hasMore)
                            break;

                        var engineEvent = engineStream.Current;
                        // Requests queued while this item was produced are emitted before the
                        // item's own events, so permission prompts precede the engine output that
                        // follows them.
                        while (pendingPermissions.TryDequeue(out var queuedRequest))
                        {
                            yield return new PermissionRequested(
                                turnId, queuedRequest.RequestId, queuedRequest.SkillId,
                                queuedRequest.SkillName, queuedRequest.FunctionName,
                                queuedRequest.Permissions, queuedRequest.PermissionLevels);
                        }

                        // One engine event may map to zero or several turn events. Text and
                        // reasoning deltas are accumulated for persistence, and completed tool
                        // calls are counted for telemetry, with errored calls counted separately.
                        foreach (var evt in _mapper.Map(engineEvent, mappingContext))
                        {
                            if (evt is TextChunk text)
                            {
                                finalTextBuilder.Append(text.Delta);
                            }
                            else if (evt is ReasoningChunk r)
                            {
                                reasoningBuilder.Append(r.Delta);
                            }
                            else if (evt is ToolCallCompleted completed)
                            {
                                completedToolCalls.Add(completed);
                                toolCallCount++;
                                if (completed.IsError) toolErrorCount++;
                            }
                            // A mapped TurnErrored is still forwarded to the consumer. Afterwards
                            // it stops the assistant row from being completed during persistence.
                            if (evt is TurnErrored) didError = true;
                            yield return evt;
                        }
                    }

                    // Drain any permission requests that arrived immediately after the
                    // last iterator item (the subscription may still fire briefly).
                    while (pendingPermissions.TryDequeue(out var lateReq))
                    {
                        yield return new PermissionRequested(
                            turnId, lateReq.RequestId, lateReq.SkillId,
                            lateReq.SkillName, lateReq.FunctionName,
                            lateReq.Permissions, lateReq.PermissionLevels);
                    }
                }
                finally
                {
                    try
                    {
                        // Disposal can be refused while a move is outstanding, which happens after
                        // cancellation when the engine did not settle within the limit. That
                        // refusal is swallowed so the original cancellation surfaces instead.
                        await engineStream.DisposeAsync();
                    }
                    catch (NotSupportedException)
                    {
                        // The engine stream refuses disposal while a move is still pending.
                    }
                }
            }
            finally
            {
                if (_turnContext is not null)
                    _turnContext.Current = previousCurrentTurn;
            }

            // This is reached only when the engine stream ends normally. Cancellation or a
            // consumer abandoning the enumeration skips persistence and telemetry, though the
            // finally blocks still run.
            await PersistTurnResultsAsync(
                request, resolved, effectiveProfile, turnRow, transcript, preRunCount,
                finalTextBuilder, reasoningBuilder, completedToolCalls, systemPrompt,
                started, didError, ct);

            // Per-turn telemetry is written last, after the results are persisted.
            if (_telemetry is not null)
            {
                try
                {
                    // The token is ignored so the record is written even if the turn's token was
                    // cancelled after results were persisted. The duration measured here includes
                    // persistence time.
                    await _telemetry.RecordTurnAsync(
                        new AgentTurnTelemetry(
                            TimestampUtc: DateTime.UtcNow,
                            TurnId: turnId,
                            ProfileId: resolved.Snapshot.Id,
                            ProfileName: resolved.Snapshot.Name,
                            ConversationId: request.ConversationId,
                            Errored: didError,
                            ToolCallCount: toolCallCount,
                            ToolErrorCount: toolErrorCount,
                            Duration: DateTime.UtcNow - started,
                            ProviderOverride: request.ProviderOverride,
                            ModelOverride: request.ModelOverride),
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Telemetry must never break a turn — log and move on.
                    _logger.LogDebug(ex, "Failed to record agent telemetry (non-fatal).");
                }
            }
        }
        finally
        {
            // The subscription is released on every exit path, including early disposal of this
            // enumerator by the consumer.
            permDisposable?.Dispose();
        }
    }
    /// <summary>
    /// Builds the full system prompt by combining the profile's persisted
    /// prompt with context produced by registered context injectors.
    /// </summary>
    private async Task<string> BuildSystemPromptAsync(
        ResolvedProfile resolved,
        AgentTurnRequest request,
        Guid durableTurnId,
        CancellationToken ct)
    {
        // If there is no provider, or no injectors are configured for this profile, the stored
        // prompt is returned unchanged and no injection request is built.
        var injectorNames = _injectorList?.GetForProfile(resolved.Snapshot.Id) ?? [];
        if (injectorNames.Count == 0)
            return resolved.Snapshot.SystemPrompt;

        var injectionRequest = new ContextInjectionRequest(
            request.ConversationId,
            request.UserMessage,
            resolved.Snapshot.Id,
            request.AllowedSourceAccountIds,
            request.CurrentView,
            request.CommunicationScopeExplicitlyWidened,
            durableTurnId,
            request.CommunicationScope.Kind,
            request.CommunicationScope.Authority,
            request.CommunicationScopeUserInitiated);

        var injectedContext = await _injectors.BuildCombinedAsync(injectorNames, injectionRequest, ct);

        // Whitespace-only injected context is treated as nothing, which avoids a trailing blank
        // separator.
        if (string.IsNullOrWhiteSpace(injectedContext))
            return resolved.Snapshot.SystemPrompt;

        // For example, a stored prompt "A" and injected context "B" yield "A\n\nB".
        return resolved.Snapshot.SystemPrompt + "\n\n" + injectedContext;
    }

    /// <summary>
    /// Applies deterministic availability routing. Every router error fails closed
    /// by exposing no cataloged tools for the turn.
    /// </summary>
    private AgentToolRoutingResult RouteTools(
        AgentTurnRequest request,
        AgentProfileSnapshot effectiveProfile,
        IReadOnlyList<ToolDescriptor> candidateTools)
    {
        try
        {
            var routed = _toolRouter.Route(new AgentToolRoutingRequest
            {
                ConversationId = request.ConversationId,
                UserMessage = request.UserMessage,
                Profile = effectiveProfile,
                CandidateTools = candidateTools,
                CurrentView = request.CurrentView,
                CommunicationScopeKind = request.CommunicationScope.Kind,
                CommunicationScopeUserInitiated = request.CommunicationScopeUserInitiated,
            });
            // Applied separates a router that actually narrowed the tool set, logged at
            // information level with the selected ids, from one that passed the candidates
            // through.
            if (routed.Metadata.Applied)
            {
                _logger.LogInformation(
                    "Agent tool router selected {Selected}/{Candidates} tools for profile {Profile}: {ToolIds}",
                    routed.Metadata.SelectedCount,
                    routed.Metadata.CandidateCount,
                    effectiveProfile.Name,
                    string.Join(", ", routed.Metadata.SelectedToolIds));
            }
            else
            {
                _logger.LogDebug(
                    "Agent tool router left {Count} tools unchanged for profile {Profile}: {Reason}",
                    routed.Metadata.SelectedCount,
                    effectiveProfile.Name,
                    routed.Metadata.Reason);
            }
            return routed;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Agent tool router failed for profile {Profile}; withholding all {Count} candidate tools for this turn.",
                effectiveProfile.Name,
                candidateTools.Count);
            // Any router exception leaves this turn with zero cataloged tools while keeping the
            // candidate count and a reason, and the turn still proceeds.
            return AgentToolRoutingResult.Empty(candidateTools.Count, "router failed closed");
        }
    }

    private static async Task SettleQuietlyAsync(Task task, TimeSpan limit)
    {
        try
        {
            // WaitAsync throws TimeoutException once the limit passes and rethrows the task's own
            // fault or cancellation. The catch below swallows all of these.
            await task.WaitAsync(limit, CancellationToken.None);
        }
        catch
        {
            // The original operation-cancellation path owns user-visible semantics.
        }
    }

    /// <summary>
    /// Persists the new transcript delta, finalises the assistant turn row,
    /// and builds optional per-turn metadata JSON via extractors.
    /// </summary>
    private async Task PersistTurnResultsAsync(
        AgentTurnRequest request,
        ResolvedProfile resolved,
        AgentProfileSnapshot effectiveProfile,
        ChatTurnInfo turnRow,
        List<ChatMessage> transcript,
        int preRunCount,
        StringBuilder finalTextBuilder,
        StringBuilder reasoningBuilder,
        IReadOnlyList<ToolCallCompleted> completedToolCalls,
        string systemPrompt,
        DateTime started,
        bool didError,
        CancellationToken ct)
    {
        string? metadataJson = null;
        // This is set only after the assistant row is completed, and completion handlers run only
        // when it is true.
        var completedOk = false;

        try
        {
            // The delta is appended even when the turn errored, so partial transcript messages are
            // still stored.
            if (transcript.Count > preRunCount)
            {
                var newMessages = transcript.Skip(preRunCount).ToList();
                await _sessionStore.AppendRangeAsync(request.ConversationId, newMessages, ct);
            }

            // On error the assistant row is not completed here and no metadata is built. Its final
            // state is left to whatever recorded the error.
            if (!didError)
            {
                var fullText = finalTextBuilder.ToString();
                // Empty reasoning is stored as null rather than an empty string.
                var reasoning = reasoningBuilder.Length > 0 ? reasoningBuilder.ToString() : null;
                metadataJson = BuildMetadataJson(
                    request.ConversationId,
                    turnRow.Id,
                    fullText,
                    completedToolCalls,
                    systemPrompt,
                    request.CommunicationScope);
                await _conversations.CompleteAssistantTurnAsync(
                    turnRow.Id, fullText, resolved.Snapshot.Id,
                    DateTime.UtcNow - started, reasoning, ct, metadataJson);
                completedOk = true;
            }
        }
        catch (Exception ex)
        {
            // A failure in any step above is logged and swallowed, so the stream still finishes
            // normally. The flag then stays false and completion handlers are skipped.
            _logger.LogError(ex, "Failed to persist turn results for conversation {Conv}.", request.ConversationId);
        }

        if (!completedOk || _completionHandlers.Count == 0)
            return;

        // Handlers receive the effective provider and model, so per-request overrides are visible
        // to them, along with the same metadata JSON that was persisted.
        var completedContext = new AgentTurnCompletedContext(
            request.ConversationId,
            turnRow.Id,
            resolved.Snapshot.Id,
            effectiveProfile.Provider,
            effectiveProfile.Model,
            finalTextBuilder.ToString(),
            completedToolCalls,
            systemPrompt,
            metadataJson);

        // Handlers run one at a time in registration order. A failing handler is logged and does
        // not stop those after it.
        foreach (var handler in _completionHandlers)
        {
            try
            {
                await handler.OnTurnCompletedAsync(completedContext, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Agent turn completion handler {Handler} failed (non-fatal).", handler.GetType().FullName);
            }
        }
    }

    /// <summary>
    /// Runs all registered metadata extractors and merges their fragments
    /// into a single JSON object for persistence.
    /// </summary>
    private string? BuildMetadataJson(
        string conversationId,
        Guid turnRowId,
        string finalText,
        IReadOnlyList<ToolCallCompleted> completedToolCalls,
        string systemPrompt,
        AgentCommunicationScope communicationScope)
    {
        // The four scope fields seed every metadata object. An extractor returning a key with the
        // same name replaces the seeded value.
        JsonObject? merged = new()
        {
            ["communicationScopeKind"] = communicationScope.Kind.ToString(),
            ["communicationScopeAuthority"] = communicationScope.Authority,
            ["communicationScopeExplicitlyWidened"] = communicationScope.ExplicitlyWidened,
            ["communicationScopeAccountCount"] = communicationScope.AccountIds.Count,
        };
        var context = new AgentTurnMetadataContext(
            conversationId,
            turnRowId,
            finalText,
            completedToolCalls,
            systemPrompt);

        foreach (var extractor in _metadataExtractors)
        {
            JsonObject extracted;
            try
            {
                // A throwing extractor is logged at debug level and skipped, so the remaining
                // extractors still contribute.
                extracted = extractor.Extract(context);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Agent turn metadata extractor {Extractor} failed.", extractor.GetType().FullName);
                continue;
            }

            if (extracted is null || extracted.Count == 0)
                continue;

            merged ??= new JsonObject();
            foreach (var kv in extracted)
                merged[kv.Key] = kv.Value?.DeepClone();
        }

        if (merged is not { Count: > 0 })
            return null;

        // This is serialised as compact JSON with no indentation.
        return merged.ToJsonString();
    }
}
