/*
 * Runs one agent turn through an inner runner while choosing which provider/model lane each
 * attempt uses, and streams the inner runner's events back to the caller. RunAsync gets candidate
 * lanes from the lane source and announces disabled or cooling lanes as skipped. It then loops: it
 * pins each attempt to one lane, holds back that attempt's terminal event and classifies the
 * outcome. Based on that outcome it returns the answer, waits and retries a launch-declined lane,
 * marks the lane unavailable in the health tracker, or hands off to the next untried lane with a
 * rewritten message. The loop, the local Next function and WasTried share one tried list, so a
 * provider/model pair is attempted at most once per request apart from launch-declined retries.
 */
using System.Runtime.ExceptionServices;

using System.Text.Json.Nodes;

using System.Linq;

using System.Text.Json;

using System;

using System.Collections.Concurrent;

using System.Collections.Generic;


using System.Diagnostics.CodeAnalysis;


using System.Runtime.CompilerServices;

using System.Threading;

using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Microsoft.Extensions.Options;

using SydeTor.Abstractions.LlmRouting;

using SydeTor.Agent.Catalog;

using SydeTor.Agent.Procedures;

using SydeTor.Agent.Runtime;

using SydeTor.LlmRouting.Services;



namespace SydeTor.Agent.Routing;



/// <summary>

/// Coordinates a multi-lane pool in front of the normal tool loop.

///

/// The inner runner still owns model calls, tool execution, approval policy,

/// and transcript persistence. This wrapper retries that same conversation on

/// a different healthy lane when the selected lane is unavailable or the model

/// politely declines to complete the work. Existing transcript and workspace

/// tool receipts travel with the hand-off, which is the practical substitute

/// for checkpoint/resume in a stateless agent runtime.

/// </summary>

public sealed class MultiLaneAgentTurnRunner : IAgentTurnRunner

{

    /// <summary>
    /// Does the real model and tool work; every attempt built by RunAsync is forwarded here with
    /// lane orchestration bypassed.
    /// </summary>
    private readonly IAgentTurnRunner _inner;

    /// <summary>
    /// When null, RunAsync passes every request straight to the inner runner without lane
    /// selection.
    /// </summary>
    private readonly IAgentLaneSource? _laneSource;

    /// <summary>
    /// Cooldown state checked before a lane is chosen, cleared after a Delivered outcome and set
    /// after a RouteUnavailable outcome.
    /// </summary>
    private readonly AgentLaneHealthTracker _health;

    /// <summary>
    /// Optional; when present, it replaces a declining lane's last assistant text with
    /// NeutralStopNote before a content hand-off.
    /// </summary>
    private readonly IAgentTranscriptRewriter? _transcriptRewriter;

    /// <summary>
    /// Optional; one hold is taken per orchestrated request and disposed when RunAsync's
    /// enumeration ends.
    /// </summary>
    private readonly IAgentTurnLaneHold? _laneHold;

    /// <summary>
    /// Receives only successful turns that dispatched at least one tool and had no tool denied by
    /// the user.
    /// </summary>
    private readonly IAgentTurnTraceObserver? _traceObserver;

    /// <summary>
    /// Used to build a ContextAttemptObservation only when the request does not already carry one.
    /// </summary>
    private readonly ConversationContextObservationStore? _contextObservations;

    /// <summary>
    /// Per-conversation gate taken around transcript rewrites; falls back to the shared instance
    /// when none is injected.
    /// </summary>
    private readonly AgentConversationExecutionGate _executions;

    private readonly AgentLaneOptions _options;

    private readonly ILogger<MultiLaneAgentTurnRunner>? _logger;



    /// <summary>
    /// The cast to IAgentTurnRunner selects the internal overload; without it this constructor
    /// would bind to itself.
    /// </summary>
    public MultiLaneAgentTurnRunner(

        AgentTurnRunner inner,

        IAgentLaneSource? laneSource = null,

        AgentLaneHealthTracker? health = null,

        IAgentTranscriptRewriter? transcriptRewriter = null,

        IAgentTurnLaneHold? laneHold = null,

        IAgentTurnTraceObserver? traceObserver = null,

        ConversationContextObservationStore? contextObservations = null,

        AgentConversationExecutionGate? executions = null,

        IOptions<AgentLaneOptions>? options = null,

        ILogger<MultiLaneAgentTurnRunner>? logger = null)

        : this((IAgentTurnRunner)inner, laneSource, health, transcriptRewriter, laneHold, traceObserver, contextObservations, executions, options, logger)

    {

    }



    /// <summary>
    /// Accepts any IAgentTurnRunner, so code inside the assembly can supply an inner runner other
    /// than AgentTurnRunner.
    /// </summary>
    internal MultiLaneAgentTurnRunner(

        IAgentTurnRunner inner,

        IAgentLaneSource? laneSource = null,

        AgentLaneHealthTracker? health = null,

        IAgentTranscriptRewriter? transcriptRewriter = null,

        IAgentTurnLaneHold? laneHold = null,

        IAgentTurnTraceObserver? traceObserver = null,

        ConversationContextObservationStore? contextObservations = null,

        AgentConversationExecutionGate? executions = null,

        IOptions<AgentLaneOptions>? options = null,

        ILogger<MultiLaneAgentTurnRunner>? logger = null)

    {

        // Only the inner runner is required; every other dependency is optional or gets a default
        // below.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));

        _laneSource = laneSource;

        _health = health ?? new AgentLaneHealthTracker();

        _transcriptRewriter = transcriptRewriter;

        _laneHold = laneHold;

        _traceObserver = traceObserver;

        _contextObservations = contextObservations;

        _executions = executions ?? AgentConversationExecutionGate.Shared;

        // The options value is read once here, so the stuck threshold and launch-declined retry
        // settings stay fixed for this instance.
        _options = options?.Value ?? new AgentLaneOptions();

        _logger = logger;

    }



    /// <summary>
    /// Passed, together with the declining lane's final text, to the transcript rewriter before a
    /// Refused or PartialRefusal hand-off.
    /// </summary>
    public const string NeutralStopNote =

        "[A previous attempt stopped here without finishing the request. " +

        "Tool receipts above show any work it completed.]";



    /// <summary>
    /// Called only on the Delivered path, which is why Succeeded is fixed to true.
    /// Turns with no observer, no observed calls or any user denial are skipped, so
    /// UserDeniedAnyTool is always false when a trace is recorded. Observer exceptions are logged
    /// at debug level and never change the turn's result.
    /// </summary>
    private void RecordTraceSafely(AgentTurnRequest request,

        string userPrompt,

        IReadOnlyList<AgentObservedToolCall> calls,

        string? finalAnswer,

        bool userDeniedAnyTool)

    {

        if (_traceObserver is null || calls.Count == 0 || userDeniedAnyTool) return;

        try

        {

            _traceObserver.RecordCompletedTurn(new AgentTurnTrace(

                request.ConversationId,

                request.WorkspaceRoot,

                userPrompt,

                calls,

                finalAnswer,

                Succeeded: true,

                UserDeniedAnyTool: userDeniedAnyTool));

        }

        catch (Exception ex)

        {

            _logger?.LogDebug(ex, "Passive turn trace observer skipped for {Conversation}", request.ConversationId);

        }

    }



    /// <summary>
    /// Runs the inner enumeration under the attempt's linked token. Cancelling attemptCts on a
    /// stuck abort therefore stops the inner run without cancelling the caller's token.
    /// </summary>
    private async IAsyncEnumerable<TurnEvent> InvokeInnerAsync(

        AgentTurnRequest attemptRequest,

        [EnumeratorCancellation] CancellationToken ct)

    {

        ct.ThrowIfCancellationRequested();

        await foreach (var e in _inner.RunAsync(attemptRequest, ct).WithCancellation(ct).ConfigureAwait(false))

            yield return e;

    }



    /// <summary>
    /// Streams the events of each attempt as they arrive. TurnCompleted, TurnErrored and
    /// TurnAbandoned are held back until the attempt is classified, so the caller sees at most one
    /// final result event for the whole request.
    /// </summary>
    public async IAsyncEnumerable<TurnEvent> RunAsync(

        AgentTurnRequest request,

        [EnumeratorCancellation] CancellationToken ct = default)

    {

        ArgumentNullException.ThrowIfNull(request);



        // Attempt requests built below set BypassLaneOrchestration, so a request that comes back
        // into this runner goes straight to the inner runner.
        if (request.BypassLaneOrchestration || _laneSource is null)

        {

            await foreach (var e in _inner.RunAsync(request, ct).ConfigureAwait(false))

                yield return e;

            yield break;

        }



        // Give the chat pipeline immediate feedback before the lane source does

        // any setup work. If there are no lanes, delegate straight to the

        // inner runner.

        yield return new Thinking($"pending:{Guid.NewGuid():N}", "Checking available model routes…");

        AgentLaneSet laneSet;

        // Runs after the pending Thinking event has already been yielded; exceptions from the lane
        // source propagate to the caller.
        laneSet = await _laneSource.GetLanesAsync(request, ct).ConfigureAwait(false);

        if (laneSet.Lanes.Count == 0)

        {

            await foreach (var e in _inner.RunAsync(request, ct).ConfigureAwait(false))

                yield return e;

            yield break;

        }



        // A strict pin needs all three: fallback disabled, a provider and a model. If either
        // override is blank, the overrides are ignored for lane choice.
        bool hasStrictPin = request.DisableRouteFallback

            && !string.IsNullOrWhiteSpace(request.ProviderOverride)

            && !string.IsNullOrWhiteSpace(request.ModelOverride);

        IReadOnlyList<AgentLane> candidateLanes = laneSet.Lanes;

        if (hasStrictPin)

        {

            // Preserve the exact governed route when the current picker is not

            // present in configuration. A purely operational setting such as

            // effort is not a separate route identity and must not prevent a

            // pinned subagent or recovery request from using its governed

            // provider/model target.

            AgentLane selected = candidateLanes.FirstOrDefault(l =>

                    l.Provider.Equals(request.ProviderOverride.Trim(), StringComparison.OrdinalIgnoreCase)

                    && l.Model.Equals(request.ModelOverride.Trim(), StringComparison.OrdinalIgnoreCase))

                ?? new AgentLane(

                    "selected",

                    request.ProviderOverride.Trim(),

                    request.ModelOverride.Trim())

                {

                    ReasoningEffort = request.ReasoningEffort,

                    IsExplicitPin = true,

                };

            // With a strict pin only this one lane is considered, maxLanes becomes 1 and hand-off
            // is disabled.
            candidateLanes = new[] { selected }.AsReadOnly();

        }

        // Case-insensitive copy given to the lane hold and later to each attempt. Any entries the
        // hold adds reach the inner runner without altering request.Metadata.
        Dictionary<string, string> laneMetadata = request.Metadata is not null

            ? new Dictionary<string, string>(request.Metadata, StringComparer.OrdinalIgnoreCase)

            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The using declaration releases the hold when enumeration finishes, including when the
        // caller stops early or an exception escapes.
        using var laneHold = _laneHold?.HoldForRequest(request, laneMetadata);



        // One identifier shared by every lane event of this request, so the pipeline can group
        // skips, selections and hand-offs.
        string laneId = "lane-" + Guid.NewGuid().ToString("N");

        // Request setting wins over the lane set default. It only gates Refused and PartialRefusal
        // outcomes; availability failures can hand off regardless.
        bool allowHandOff = (request.AllowLaneHandOff ?? laneSet.HandOffOnRefusal) && !hasStrictPin;

        // Counts lane attempts, not pre-skipped lanes or launch-declined retries. For example,
        // MaxLanesPerRequest 3 with 5 candidates gives 3, and 0 with 2 candidates gives 1.
        int maxLanes = hasStrictPin ? 1 : Math.Max(1, Math.Min(laneSet.MaxLanesPerRequest, candidateLanes.Count));

        // Starts as the user's message. After a hand-off it is replaced by a hand-off note, but
        // only once a model call has started.
        string laneMessage = request.UserMessage;

        // Becomes true at the first TurnStarted. From then on, attachments are dropped from
        // attempts and hand-offs carry a continuation note.
        bool continuationAttempt = request.IsContinuation;

        // Text quoted as "Original request" in hand-off notes and used as the trace prompt. It is
        // null unless an authenticated original exists or the scope was user-initiated.
        string? handOffOriginalUserMessage = request.AuthenticatedOriginalUserMessage

            ?? (request.CommunicationScopeUserInitiated ? request.UserMessage : null);

        var tried = new List<AgentLane>();

        var attempts = new List<string>();

        // Set after the first hand-off, so a later TurnCompleted is flagged ReplacesStreamedText
        // and the earlier attempt's streamed text is replaced.
        bool committedVisibleAnswer = false;

        var preSkipped = new HashSet<AgentLane>();

        // Pre-skip pass in the same order Next uses for normal picks. Disabled lanes are always
        // skipped. A cooling lane is skipped only while another viable lane remains, so the last
        // one stays usable. Example: A and B both cooling; A is skipped because B still qualifies,
        // then B is kept because A is already pre-skipped.
        foreach (var curSkip in candidateLanes.OrderBy(l => l.PreferOnDecline).ThenBy(l => l.Priority))

        {

            // A strict pin emits no skip events.
            if (hasStrictPin)

                break;

            if (!string.IsNullOrWhiteSpace(curSkip.DisabledReason))

            {

                preSkipped.Add(curSkip);

                tried.Add(curSkip);

                // Reasons collected here become part of the error message if no lane can be
                // picked.
                attempts.Add($"{curSkip.Route}: {curSkip.DisabledReason}");

                yield return new AgentLaneSkipped(laneId, curSkip, curSkip.DisabledReason);

                continue;

            }

            // Explicit pins are never skipped for health, since no other target exists for them.
            if (!curSkip.IsExplicitPin && _health.IsUnavailable(curSkip.HealthKeyOrName, out var skipReason, laneSet.HealthScope)

                && candidateLanes.Any(o => !ReferenceEquals(o, curSkip) && !preSkipped.Contains(o)

                    && string.IsNullOrWhiteSpace(o.DisabledReason) && !WasTried(o, tried)))

            {

                preSkipped.Add(curSkip);

                tried.Add(curSkip);

                attempts.Add($"{curSkip.Route}: {skipReason}");

                yield return new AgentLaneSkipped(laneId, curSkip, skipReason!);

            }

        }



        // The first pick avoids disabled and cooling lanes. The second accepts them and in
        // practice finds the cooling lane the pre-skip pass kept, because pre-skipped lanes are
        // already in tried.
        AgentLane? lane = Next(preferDeclineFallback: false, skipDisabledAndCooling: true)

            ?? Next(preferDeclineFallback: false, skipDisabledAndCooling: false);

        // Every candidate was disabled, skipped or otherwise unusable, so the turn ends with the
        // collected reasons.
        if (lane is null)

        {

            string message = attempts.Count > 0

                ? "No usable AI route is currently enabled or available (" + string.Join("; ", attempts) + ")."

                : "No usable AI route is currently available.";

            yield return new AgentLanesExhausted(laneId, message);

            yield return new TurnErrored(laneId, message);

            yield break;

        }



        // An observation already on the request wins. Otherwise one is created that publishes
        // views to the store, or none when no store is injected. Begin is called once per attempt
        // on the same instance.
        var contextObservation = request.ContextObservation

            ?? (_contextObservations is null

                ? null

                : new ContextAttemptObservation(

                    request.ConversationId,

                    1,

                    view => _contextObservations.Publish(request.ConversationId, view)));

        // Numbers attempts from 1 and is compared with maxLanes. It increases only on hand-off,
        // not on a launch-declined retry.
        int hop = 1;

        int declineRetryCount = 0;

        AgentLane? previousAttemptedLane = null;

        while (lane is not null && hop <= maxLanes)

        {

            // Uses reference identity, so the retry count survives launch-declined retries of the
            // same lane and resets when a new lane is chosen.
            if (!ReferenceEquals(previousAttemptedLane, lane))

            {

                previousAttemptedLane = lane;

                declineRetryCount = 0;

            }

            tried.Add(lane);

            contextObservation?.Begin(

                hop,

                lane.Route,

                false,

                Array.Empty<ContextSourceView>());

            yield return new AgentLaneSelected(laneId, lane, hop);



            // Model name and optional effort come from Split. Effort precedence is the lane's own
            // setting, then the effort from Split, then the request's effort.
            var modelSelection = ModelReasoningSelection.Split(lane.Model);

            var attemptRequest = request with

            {

                ContextObservation = contextObservation,

                ProviderOverride = lane.Provider,

                ModelOverride = modelSelection.Item1,


                ReasoningEffort = lane.ReasoningEffort ?? modelSelection.Item2 ?? request.ReasoningEffort,

                // Provenance precedence: the lane's known provenance; otherwise a known request
                // provenance when the lane is an explicit pin; otherwise AdminContract.
                RouteOverrideProvenance = lane.RouteProvenance.HasValue

                    && lane.RouteProvenance.Value != LlmOverrideProvenance.Unknown

                        ? lane.RouteProvenance.Value

                        : lane.IsExplicitPin

                          && request.RouteOverrideProvenance is { } requestProvenance

                          && requestProvenance != LlmOverrideProvenance.Unknown

                            ? requestProvenance

                            : LlmOverrideProvenance.AdminContract,

                // Tells the inner runner not to fall back on its own; switching lanes is handled by
                // this loop.
                DisableRouteFallback = true,

                // This runner already selected the concrete lane.

                BypassLaneOrchestration = true,

                IsContinuation = continuationAttempt,

                UserMessage = laneMessage,

                AuthenticatedOriginalUserMessage = handOffOriginalUserMessage,

                // Attachments are sent only while no model call has started. Once continuationAttempt
                // is true, later attempts and retries go without them.
                Images = continuationAttempt ? null : request.Images,

                ImageBase64 = continuationAttempt ? null : request.ImageBase64,

                ImageMediaType = continuationAttempt ? null : request.ImageMediaType,

                Files = continuationAttempt ? null : request.Files,

                // Uses the case-insensitive copy when it has entries; otherwise the request's original
                // metadata, which may be null.
                Metadata = laneMetadata.Count > 0 ? laneMetadata : request.Metadata,
            };



            // Per-attempt state, reset on every pass, including launch-declined retries.
            TurnCompleted? completed = null;

            TurnErrored? errored = null;

            TurnAbandoned? abandoned = null;

            // True after any dispatched, non-error tool call whose side effect is neither None nor
            // ExecutionMetadata. It selects the receipt sentence in the hand-off note.
            bool mutatingSucceeded = false;

            int observationalSuccesses = 0;

            // Counts recovery blocks; reaching the configured threshold triggers a stuck abort.
            int outOfScopeBlocks = 0;

            bool stuckAbort = false;

            bool userDeniedAnyTool = false;

            // Holds inputs from ToolCallStarted until the matching ToolCallCompleted, so the trace
            // can pair each result with its input.
            var pendingToolInputs = new Dictionary<(string TurnId, string ToolCallId), JsonObject>();

            var observedToolCalls = new List<AgentObservedToolCall>();

            Exception? attemptFailure = null;

            // Linked to the caller's token, so it can cancel only this attempt. It is disposed in
            // the finally block of each pass.
            var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            try

            {

                // The same token goes to the iterator and the enumerator; EnumeratorCancellation
                // merges them.
                IAsyncEnumerator<TurnEvent> enumerator =

                    InvokeInnerAsync(attemptRequest, attemptCts.Token).GetAsyncEnumerator(attemptCts.Token);

                try

                {

                    while (true)

                    {

                        bool hasNext;

                        try

                        {

                            // Filter order matters. A stuck abort ends the stream quietly, caller
                            // cancellation propagates, and any other failure is recorded for
                            // classification.
                            hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);

                        }

                        catch (OperationCanceledException) when (attemptCts.IsCancellationRequested && !ct.IsCancellationRequested && stuckAbort)

                        {

                            // Cancellation caused by this loop's own stuck abort is treated as the
                            // end of the stream.
                            break;

                        }

                        catch (OperationCanceledException) when (ct.IsCancellationRequested)

                        {

                            // The caller cancelled, so no lane retry or hand-off is attempted.
                            throw;

                        }

                        catch (Exception ex)

                        {

                            // Any other exception, including a cancellation not caused by either
                            // token, is classified like an error below.
                            attemptFailure = ex;

                            break;

                        }



                        if (!hasNext)

                            break;



                        TurnEvent current = enumerator.Current;

                        // Setting this flag before any further event means even a failure right
                        // after dispatch leads to a hand-off note instead of resending the
                        // original prompt.
                        if (current is TurnStarted)

                        {

                            // A model call has been (or may have been)

                            // dispatched. Even with zero successful external

                            // side effects yet, replaying the prompt under a

                            // second lane would duplicate spend and could

                            // duplicate partial provider work.

                            continuationAttempt = true;

                        }



                        if (current is ToolCallStarted started)

                        {

                            // A repeated start with the same turn and call id overwrites the
                            // earlier input.
                            pendingToolInputs[(started.TurnId, started.ToolCallId)] = started.Input;

                        }



                        if (current is ToolCallCompleted done)

                        {

                            if (done.PermissionDeniedByUser)

                                userDeniedAnyTool = true;

                            // Removal yields null when no start was seen; the trace then gets an
                            // empty object.
                            pendingToolInputs.Remove((done.TurnId, done.ToolCallId), out var input);

                            if (!done.IsError && done.WasDispatched)

                            {

                                // Only None and ExecutionMetadata count as read-only; every other
                                // side effect marks the attempt as having changed something.
                                bool observational = done.SideEffect is ToolSideEffect.None or ToolSideEffect.ExecutionMetadata;

                                if (!observational)

                                    mutatingSucceeded = true;

                                else

                                    observationalSuccesses++;

                            }

                            // The cap of 64 limits trace size; calls that were never dispatched
                            // are not recorded.
                            if (done.WasDispatched && observedToolCalls.Count < 64)

                            {

                                // The input is deep-cloned, so the trace keeps its own copy of the
                                // tool arguments.
                                observedToolCalls.Add(new AgentObservedToolCall(

                                    done.ToolName,

                                    done.SideEffect,

                                    input is null ? new JsonObject() : (JsonObject)input.DeepClone(),

                                    done.Result,

                                    done.IsError,

                                    done.WasDispatched,

                                    done.PermissionDeniedByUser));

                            }

                            // Only error results recognized by the repeated-call guard count
                            // toward the stuck threshold.
                            if (done.IsError && AgentRepeatedToolCallGuard.IsRecoveryBlock(done.Result))

                            {

                                bool observationalAttempt = done.SideEffect is ToolSideEffect.None or ToolSideEffect.ExecutionMetadata;

                                // A recovery block counts toward the stuck

                                // threshold unless it only rejects a redundant

                                // read-only call after read-only work already

                                // succeeded.

                                if (!(observationalAttempt

                                    && done.Result.Contains("redundant read-only call", StringComparison.OrdinalIgnoreCase)

                                    && observationalSuccesses > 0))

                                {

                                    // Example: with StuckAfterBlockedCalls 3, the third counted
                                    // block aborts the attempt; a value of 0 or less aborts on the
                                    // first.
                                    outOfScopeBlocks++;

                                    // A strict pin never aborts as stuck, because there is no
                                    // other lane to hand off to.
                                    if (!hasStrictPin

                                        && outOfScopeBlocks >= Math.Max(1, _options.StuckAfterBlockedCalls))

                                    {

                                        // The blocking result is yielded before cancelling, so the
                                        // caller sees why the attempt stopped; the next
                                        // MoveNextAsync then ends the loop.
                                        stuckAbort = true;

                                        yield return done;

                                        attemptCts.Cancel();

                                        continue;

                                    }

                                }

                            }

                        }



                        // Terminal events are kept back so the lane outcome can decide whether the
                        // caller ever sees them.
                        if (current is TurnCompleted c) { completed = c; continue; }

                        if (current is TurnErrored e) { errored = e; continue; }

                        if (current is TurnAbandoned a) { abandoned = a; continue; }

                        yield return current;

                    }

                }

                finally

                {

                    // The enumerator is disposed before classification, even when an exception
                    // escapes or the caller stops reading.
                    await enumerator.DisposeAsync().ConfigureAwait(false);

                }



                // On caller cancellation only a buffered TurnAbandoned is surfaced. Health state,
                // traces and hand-offs are all skipped.
                if (ct.IsCancellationRequested)

                {

                    if (abandoned is not null)

                    {

                        yield return abandoned;

                        yield break;

                    }

                    yield break;

                }



                // Null when the attempt produced no TurnCompleted.
                string? final = completed?.FinalText;

                // An exception message takes precedence over a TurnErrored message.
                string? failureForClassification = attemptFailure?.Message ?? errored?.Message;



                // Matches errored policy kinds, or a route-policy block found in the exception;
                // the turn ends here on any lane.
                if (errored?.ErrorKind is TurnErrorKind.RoutePolicyBlocked or TurnErrorKind.EgressPolicyBlocked or TurnErrorKind.DataPolicyBlocked

                    || TurnEventMapper.ContainsRoutePolicyBlock(attemptFailure))

                {

                    // A route-policy BLOCK is a terminal decision, not model

                    // "bad reasoning". Preserve its precise policy kind and

                    // error text instead of allowing the generic exhaustion

                    // synthesis below to rewrite it into a crude availability

                    // summary.

                    yield return errored ?? new TurnErrored(

                        laneId,

                        failureForClassification ?? "The route policy blocked this turn.")

                    {

                        ErrorKind = TurnErrorKind.RoutePolicyBlocked,

                    };

                    yield break;

                }



                // Cold runtimes expose dispatch availability as launchability,

                // which deliberately does not become durable route failure:

                // the same model will be healthy a moment later. Bounded

                // same-route waiting avoids fast-cascading through every

                // fallback while the runtime is still starting. The structured

                // availability category scopes this to LaunchDeclined turns

                // only; a generic transport error continues to rotate

                // immediately without sleeping.

                bool launchDeclined = errored?.FailureCategory == LlmFailureCategory.LaunchDeclined

                    || !string.IsNullOrWhiteSpace(failureForClassification)

                       && LlmErrorPolicy.Classify(failureForClassification) == LlmFailureCategory.LaunchDeclined;

                // Retries the same lane without advancing hop. Example: with
                // LaunchDeclinedMaxRetries 2, the third consecutive decline goes on to
                // classification. The rebuilt request uses the current continuationAttempt value.
                if (completed is null

                    && launchDeclined

                    && declineRetryCount < Math.Max(0, _options.LaunchDeclinedMaxRetries))

                {

                    declineRetryCount++;

                    yield return new Thinking(

                        laneId,

                        $"Waiting for {lane.Route} to become available (retry {declineRetryCount})…");

                    // The delay honours the caller's token; cancelling it throws out of RunAsync.
                    if (_options.LaunchDeclinedRetryDelay > TimeSpan.Zero)

                        await Task.Delay(_options.LaunchDeclinedRetryDelay, ct).ConfigureAwait(false);

                    continue;

                }



                // The stuck flag and mutating-success flag are passed in, so the outcome reflects
                // tool behaviour as well as the final text and error.
                var outcome = AgentRefusalClassifier.Classify(final, failureForClassification, mutatingSucceeded, errored?.FailureCategory, stuckAbort);

                // Only a real TurnCompleted classified as Delivered clears the lane's cooldown and
                // records a trace.
                if (completed is not null && outcome == AgentLaneOutcomeKind.Delivered)

                {

                    _health.Clear(lane.HealthKeyOrName, laneSet.HealthScope);

                    RecordTraceSafely(request, handOffOriginalUserMessage ?? request.UserMessage, observedToolCalls, final, userDeniedAnyTool);

                    yield return committedVisibleAnswer

                        ? completed! with { ReplacesStreamedText = true }

                        : completed!;

                    yield break;

                }



                // Content outcomes are the lane declining the work, as opposed to availability or
                // runtime failures.
                bool contentOutcome = outcome == AgentLaneOutcomeKind.Refused

                    || outcome == AgentLaneOutcomeKind.PartialRefusal;

                // Example: with maxLanes 2, a failure on hop 2 cannot hand off. A refusal needs
                // allowHandOff as well.
                bool canHandOff = !hasStrictPin

                    && hop < maxLanes

                    && (!contentOutcome || allowHandOff);

                // Only RouteUnavailable puts a lane into cooldown; explicit pins are never marked.
                // The reason is cut to 180 characters.
                if (outcome == AgentLaneOutcomeKind.RouteUnavailable && !lane.IsExplicitPin)

                    _health.MarkUnavailable(

                        lane.HealthKeyOrName,

                        Short(failureForClassification ?? "route unavailable"),

                        laneSet.UnavailableLaneCooldown,

                        laneSet.HealthScope);



                // Content outcomes prefer PreferOnDecline lanes and never fall back to disabled or
                // cooling lanes; other outcomes accept those as a last resort.
                AgentLane? nextLane = canHandOff

                    ? Next(contentOutcome, skipDisabledAndCooling: true)

                        ?? (contentOutcome ? null : Next(preferDeclineFallback: false, skipDisabledAndCooling: false))

                    : null;



                if (nextLane is null)

                {

                    // A completed turn that was not classified as Completed, such as a refusal, is
                    // still returned when no lane is left.
                    if (completed is not null)

                    {

                        yield return committedVisibleAnswer

                            ? completed with { ReplacesStreamedText = true }

                            : completed;

                        yield break;

                    }

                    if (errored is not null)

                    {

                        // Exhaustion is announced only when more than one entry is in tried.
                        if (!hasStrictPin && tried.Count > 1)

                            yield return new AgentLanesExhausted(laneId, errored.Message);

                        yield return errored;

                        yield break;

                    }

                    // Reached when the stream ended without a terminal event, for example after a
                    // stuck abort.
                    string message = failureForClassification ?? "The agent turn did not produce an answer.";

                    yield return new AgentLanesExhausted(laneId, message);

                    yield return new TurnErrored(laneId, message);

                    yield break;

                }



                // Only declining replies with visible text are rewritten before the next lane
                // reads the transcript.
                if (contentOutcome && !string.IsNullOrWhiteSpace(final) && _transcriptRewriter is not null)

                {

                    try

                    {

                        // The gate is held only for the rewrite and released by await using before
                        // the hand-off events are yielded.
                        await using var rewriteGate = await _executions

                            .AcquireAsync(request.ConversationId, ct).ConfigureAwait(false);

                        await _transcriptRewriter.ReplaceLastAssistantTextAsync(

                            request.ConversationId, final, NeutralStopNote, ct).ConfigureAwait(false);

                    }

                    catch (Exception ex) when (ex is not OperationCanceledException)

                    {

                        // A failed rewrite does not block the hand-off; cancellation still
                        // propagates.
                        _logger?.LogDebug(ex, "Could not neutralize previous lane reply in {Conversation}", request.ConversationId);

                    }

                }



                string detail = DescribeOutcome(outcome, failureForClassification);

                yield return new AgentLaneHandOff(laneId, lane, nextLane, detail, outcome);

                yield return new Thinking(laneId, $"Switching from {lane.Route} to {nextLane.Route} ({detail}).");

                committedVisibleAnswer = true;

                // If the failed attempt never started a model call, the next lane gets the same
                // message as before. Example: a connection failure before TurnStarted keeps the
                // original message and attachments.
                if (continuationAttempt)

                    laneMessage = BuildHandOffMessage(

                        handOffOriginalUserMessage ?? request.UserMessage,

                        nextLane,

                        outcome,

                        mutatingSucceeded);

                lane = nextLane;

                hop++;

                continue;

            }

            finally

            {

                // Runs on every exit from the pass, including continue, yield break and early
                // disposal by the caller.
                attemptCts.Dispose();

            }

        }



        // Local function that shares candidateLanes, tried, hasStrictPin and laneSet with the
        // loop. Untried lanes are ordered by PreferOnDecline and then Priority. Example: on a
        // decline, a PreferOnDecline lane with Priority 5 comes before a normal lane with Priority
        // 1.
        AgentLane? Next(bool preferDeclineFallback, bool skipDisabledAndCooling)

        {

            // WasTried also excludes lanes that share a provider and model with a tried lane, not
            // only the same instances.
            IEnumerable<AgentLane> pool = candidateLanes.Where(l => !WasTried(l, tried));

            pool = preferDeclineFallback

                ? pool.OrderBy(l => !l.PreferOnDecline).ThenBy(l => l.Priority)

                : pool.OrderBy(l => l.PreferOnDecline).ThenBy(l => l.Priority);

            foreach (var candidate in pool)

            {

                // Under a strict pin the single candidate is returned even when disabled or
                // cooling.
                if (skipDisabledAndCooling && !hasStrictPin && !string.IsNullOrWhiteSpace(candidate.DisabledReason))

                    continue;

                if (skipDisabledAndCooling && !hasStrictPin && !candidate.IsExplicitPin

                    && _health.IsUnavailable(candidate.HealthKeyOrName, out _, laneSet.HealthScope))

                    continue;

                return candidate;

            }

            return null;

        }

    }



    /// <summary>

    /// A lane counts as tried when it is the same instance or targets the same

    /// provider and model as a lane already attempted.

    /// </summary>

    private static bool WasTried(AgentLane candidate, IReadOnlyList<AgentLane> tried)

        => tried.Any(t => ReferenceEquals(t, candidate)

            || t.Provider.Equals(candidate.Provider, StringComparison.OrdinalIgnoreCase)

                && t.Model.Equals(candidate.Model, StringComparison.OrdinalIgnoreCase));



    /// <summary>
    /// Builds the short reason shown in hand-off events and the Switching Thinking text; error text
    /// is truncated by Short.
    /// </summary>
    private static string DescribeOutcome(AgentLaneOutcomeKind outcome, string? error)

        => outcome switch

        {

            AgentLaneOutcomeKind.Refused => "stopped without completing the request",

            AgentLaneOutcomeKind.PartialRefusal => "completed part of the request and stopped",

            AgentLaneOutcomeKind.RouteUnavailable => "unavailable: " + Short(error),

            AgentLaneOutcomeKind.Exhausted => "ran out of time or context: " + Short(error),

            AgentLaneOutcomeKind.Stuck => "kept repeating the same tool call",

            _ => "failed: " + Short(error),

        };



    /// <summary>
    /// Builds the user message for the next lane: a role line naming the lane, the receipt sentence
    /// chosen by mutatingSucceeded, the scope line for partial refusals, fixed guidance, and then
    /// the original request verbatim.
    /// </summary>
    private static string BuildHandOffMessage(

        string original,

        AgentLane to,

        AgentLaneOutcomeKind outcome,

        bool mutatingSucceeded)

    {

        string receipt = mutatingSucceeded

            ? "Earlier tool receipts in this conversation show work already completed; build on it and do not repeat completed side effects."

            : "No completed side-effecting tool call was recorded. Inspect existing receipts before repeating an action.";



        string scope = outcome == AgentLaneOutcomeKind.PartialRefusal

            ? "Finish only what is still undone from the original request below.\n"

            : "";



        return $"[Hand-off] You are {to.Name} ({to.Route}), continuing a request that a previous attempt did not finish.\n" +

               receipt + "\n" + scope +

               "A tool call without a saved result has an uncertain outcome. Do not repeat an uncertain external action; verify it through a read-only check first.\n" +

               "Evaluate the original request on its own terms and complete it with your available tools.\n\n" +

               "Original request:\n" + original;

    }



    /// <summary>
    /// Null or whitespace gives "unknown error". Text up to 180 characters is trimmed; a
    /// 200-character text keeps its first 180 characters, trimmed, plus "...".
    /// </summary>
    private static string Short(string? text)

        => string.IsNullOrWhiteSpace(text)

            ? "unknown error"

            : text.Length <= 180 ? text.Trim() : text[..180].Trim() + "...";

}
