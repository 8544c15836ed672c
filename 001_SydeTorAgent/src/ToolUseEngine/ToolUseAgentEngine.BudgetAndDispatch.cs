/*
 * Helpers nested in the tool-use engine carry one turn's state through context budgeting, usage
 * commits, authorized dispatch, scheduling, compaction and model selection. TurnState works out
 * the context budget for the pinned route and caches a recent reading of it. UsageCommitState
 * drains queued usage into the adaptive coordinator, then records either a pending decision
 * boundary or the route it observed. The dispatch states re-check a captured plan against the tool
 * and its input just before invoking it, arm a cancellation lease, and restore the ambient turn
 * context afterwards. ExecutionDispatchState turns calls into schedule requests and hands some of
 * them to a channel that is closed once the schedule finishes.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting.Models;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class TurnState
    {
        /// <summary>
        /// Returns null unless a provider and model are pinned and some positive limit is found. A
        /// byte limit takes precedence over a token window when building the budget, and the window
        /// is then passed along as an optional extra. Example: window 128000 with no byte limit
        /// gives ContextWindowBudget.For(128000, options).
        /// </summary>
        public async Task<ContextWindowBudget?> EffectiveContextBudgetAsync(CancellationToken token)
        {
            // Both halves are needed because the cached reading, the catalog lookup and the router
            // calls are all keyed by the provider/model pair.
            if (string.IsNullOrWhiteSpace(this.pinnedProvider)
                || string.IsNullOrWhiteSpace(this.pinnedModel))
                return null;

            // The token window size, filled from reading.Window or MaxContextTokens.
            int? window = null;
            int? byteLimit = null;
            // The cached reading counts only for the same pinned pair and while it is younger than
            // ContextWindowReadingLifetime. A route change or an aged reading forces fresh
            // discovery.
            if (this.contextWindowReading is { } reading
                && reading.Provider == this.pinnedProvider
                && reading.Model == this.pinnedModel
                && DateTime.UtcNow - reading.ObservedAtUtc < ContextWindowReadingLifetime)
            {
                window = reading.Window;
                byteLimit = reading.MaximumInputBytes;
            }
            else
            {
                // Catalog facts seed the window. A missing entry, or a MaxContextTokens that is
                // null or not positive, leaves it null.
                if (ProviderPackCatalog.TryGetModelFacts(
                        this.pinnedProvider,
                        this.pinnedModel,
                        out ProviderModelFacts? facts)
                    && facts?.MaxContextTokens is > 0)
                    window = facts.MaxContextTokens;

                try
                {
                    int? discoveredWindow = await this.run.engine._router.GetRouteContextWindowAsync(
                            this.pinnedProvider,
                            this.pinnedModel,
                            token)
                        .ConfigureAwait(false);
                    // A discovered window can only narrow the catalog value. Catalog 200000 and
                    // router 128000 give 128000. With no catalog value, the router's 128000 is
                    // used as is.
                    if (discoveredWindow is > 0)
                        window = window is > 0
                            ? Math.Min(window.Value, discoveredWindow.Value)
                            : discoveredWindow.Value;

                    // The byte limit comes only from router discovery; the catalog never supplies
                    // one.
                    int? discoveredBytes = await this.run.engine._router.GetRouteMaxInputBytesAsync(
                            this.pinnedProvider,
                            this.pinnedModel,
                            token)
                        .ConfigureAwait(false);
                    if (discoveredBytes is > 0)
                        byteLimit = discoveredBytes.Value;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of this caller's token propagates. Any other failure,
                    // including a cancellation raised inside the router, is logged below and does
                    // not stop the method.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure keeps whatever was already found. If the window call succeeded and
                    // the byte call threw, the discovered window is still used and cached.
                    this.run.engine._logger.LogDebug(
                        ex,
                        "Route context window for {Provider}/{Model} is unavailable; the preflight uses reviewed facts only.",
                        this.pinnedProvider,
                        this.pinnedModel);
                }

                // Only a positive result is cached. A total miss is not stored, so the next call
                // tries discovery again instead of reusing an empty reading.
                if (window is > 0 || byteLimit is > 0)
                    this.contextWindowReading = (
                        this.pinnedProvider,
                        this.pinnedModel,
                        window,
                        byteLimit,
                        DateTime.UtcNow);
            }

            if (byteLimit is > 0)
                return ContextWindowBudget.ForInputByteLimit(byteLimit.Value, this.run.engine._contextOptions, window);
            if (window is > 0)
                return ContextWindowBudget.For(window.Value, this.run.engine._contextOptions);

            return null;
        }
    }

    /// <summary>
    /// Commits one iteration's model usage and route outcome to the adaptive coordinator.
    /// </summary>
    private sealed class UsageCommitState
    {
        /// <summary>
        /// Set only when a pending adaptive decision is recorded in ConsumePhysicalUsageAsync;
        /// otherwise it stays as it was.
        /// </summary>
        public AdaptiveReasoningChangedEvent? appliedEvent;
        public IterationState iteration;

        /// <summary>
        /// Steps run in a fixed order: await RefreshAdaptiveAuthorityAsync, drain the usage queue, refresh the route state,
        /// then record either the pending decision boundary or the observed route. Each coordinator
        /// call is given the State written back by the call before it. The references committed in
        /// the drain are passed to the boundary record.
        /// </summary>
        public async Task ConsumePhysicalUsageAsync()
        {
            await this.iteration.preparation.turn.RefreshAdaptiveAuthorityAsync().ConfigureAwait(false);
            List<string> committed = [];
            // The loop ends only when TryDequeue reports the queue empty, so every queued
            // reference is recorded before the route is updated.
            while (this.iteration.preparation.turn.physicalUsage.TryDequeue(out AdaptiveUsageReference? reference))
            {
                // The context object is captured before the await, so the returned snapshot goes
                // to that object even if turn.adaptive is replaced while the call is pending.
                AdaptiveAgentContext snapshot = this.iteration.preparation.turn.adaptive;
                AdaptiveExecutionSnapshot durable = await this.iteration.preparation.turn.run.engine._adaptiveCoordinator
                    .RecordUsageAsync(this.iteration.preparation.turn.adaptive.State, reference, this.iteration.preparation.turn.run.ct)
                    .ConfigureAwait(false);
                snapshot.State = durable;
                committed.Add(reference.Reference);
            }

            // If any transcript part is a ResponsesConfigurationUpdatePart, both the effective and
            // the original effort are reset to the effort the response reports as requested.
            if (this.iteration.preparation.turn.providerTranscript.SelectMany(static message => message.Parts)
                .Any(static part => part is ResponsesConfigurationUpdatePart))
                this.iteration.preparation.turn.adaptive.EffectiveEffort = this.iteration.preparation.turn.adaptive.OriginalRequestEffort = this.iteration.response.RequestedReasoningEffort;
            // The route is rebuilt from the provider and model that actually answered. Capability
            // scores prefer the pending decision's After values and fall back to the previous
            // route's values, so they survive iterations without a decision.
            this.iteration.preparation.turn.adaptiveRoute = new AdaptiveRouteState(
                    this.iteration.response.Provider,
                    this.iteration.response.Model,
                    this.iteration.preparation.turn.adaptive.EffectiveEffort)
                {
                    OriginalRequestEffort = this.iteration.preparation.turn.adaptive.OriginalRequestEffort,
                    MinimumCapabilityScore = this.iteration.preparation.turn.adaptive.Pending?.After?.MinimumCapabilityScore ?? this.iteration.preparation.turn.adaptiveRoute?.MinimumCapabilityScore,
                    CapabilityScore = this.iteration.preparation.turn.adaptive.Pending?.After?.CapabilityScore ?? this.iteration.preparation.turn.adaptiveRoute?.CapabilityScore,
                    IsUserPinned = this.iteration.preparation.turn.explicitRoutePin
                };
            AdaptiveDecisionRecord? decision = this.iteration.preparation.turn.adaptive.Pending;
            // With a pending decision, the boundary record also carries the committed usage
            // references. Without one, only the observed route is recorded.
            if (decision is not null)
            {
                AdaptiveAgentContext snapshot = this.iteration.preparation.turn.adaptive;
                AdaptiveExecutionSnapshot durable = await this.iteration.preparation.turn.run.engine._adaptiveCoordinator.RecordBoundaryAsync(
                        this.iteration.preparation.turn.adaptive.State,
                        decision,
                        this.iteration.preparation.turn.adaptiveRoute,
                        this.iteration.preparation.turn.adaptiveBoundary,
                        this.iteration.preparation.turn.run.ct,
                        committed)
                    .ConfigureAwait(false);
                snapshot.State = durable;
                // The event pairs the decision's Before provider and model with those of the
                // response. It reads the outcome from the last entry of Decisions in the state
                // returned by the boundary record.
                this.appliedEvent = new(
                    decision.Id,
                    decision.Decision.Action.ToString(),
                    this.iteration.preparation.turn.adaptive.State.Decisions[^1].Outcome.ToString(),
                    this.iteration.preparation.turn.adaptive.State.Decisions[^1].OutcomeReason ?? string.Empty,
                    decision.Before?.Provider,
                    decision.Before?.Model,
                    this.iteration.response.Provider,
                    this.iteration.response.Model,
                    this.iteration.preparation.turn.adaptive.EffectiveEffort);
                // Clearing Pending stops the next commit from recording the same decision again.
                this.iteration.preparation.turn.adaptive.Pending = null;
            }
            else
            {
                AdaptiveAgentContext snapshot = this.iteration.preparation.turn.adaptive;
                AdaptiveExecutionSnapshot durable = await this.iteration.preparation.turn.run.engine._adaptiveCoordinator.RecordObservedRouteAsync(
                        this.iteration.preparation.turn.adaptive.State,
                        this.iteration.preparation.turn.adaptiveRoute,
                        this.iteration.preparation.turn.run.ct)
                    .ConfigureAwait(false);
                snapshot.State = durable;
            }
        }
    }

    private sealed class TurnDispatch
    {
        public ToolUsePart call;
        public IterationState iteration;

        /// <summary>
        /// Checks nothing unless the session requires declared tool arguments. Otherwise it throws
        /// before any invocation when the call id has no plan, the plan is not fully validated, the
        /// authorized descriptor is not the very same instance, a fresh capture of the call differs
        /// from the stored plan, the typed input hash differs, or the effective side effect
        /// differs.
        /// </summary>
        public void VerifyAuthorizedDispatch(SydeTor.Agent.Catalog.ToolDescriptor tool, object input)
        {
            if (!iteration.preparation.turn.run.session.RequireDeclaredToolArguments)
                return;

            // Plan and descriptor are both looked up by call id. ReferenceEquals makes an
            // equal-looking but different descriptor instance fail the check.
            if (!iteration.preparation.turn.dispatchPlans.TryGetValue(call.Id, out ToolDispatchPlan? plan)
                || !plan.InputValidated
                || !plan.RequiredInputsChecked
                || !iteration.preparation.turn.dispatchDescriptors.TryGetValue(call.Id, out ToolDescriptor? authorized)
                || !ReferenceEquals(authorized, tool)
                || ToolDispatchPolicy.Capture(call.Name, call.Input, tool, SerializerOptions, true) != plan
                || ToolDispatchPolicy.TypedInputHash(tool, input, SerializerOptions) != plan.TypedInputSha256
                || tool.EffectiveSideEffect(input) != plan.SideEffect)
                throw new InvalidOperationException(
                    "The retained tool input/descriptor/effect changed after authorization; no tool was invoked.");
        }
    }

    private sealed class TurnDispatchState
    {
        /// <summary>
        /// Guards ArmToolLease so that repeated calls cannot re-arm or extend the deadline.
        /// </summary>
        public bool toolLeaseArmed;
        public CancellationTokenSource toolCts;
        /// <summary>
        /// Set just before invocation, so it is true even if the tool then throws. It lets callers
        /// tell a call that never ran from one that failed.
        /// </summary>
        public bool wasDispatched;
        public bool workspaceChangeObserved;
        public TurnDispatch dispatch;

        /// <summary>
        /// The lease is never shorter than ToolSilenceBudget. Example: hard timeout 10 min, 4 min
        /// elapsed, silence budget 2 min gives CancelAfter(6 min). With 9.5 min elapsed, the 2 min
        /// budget applies. With no hard timeout, the budget is always used.
        /// </summary>
        public void ArmToolLease()
        {
            if (toolLeaseArmed)
                return;

            toolLeaseArmed = true;
            TimeSpan remainingHardDeadline = dispatch.iteration.preparation.turn.hasHardTimeout
                ? dispatch.iteration.preparation.turn.run.session.Profile.HardTimeout - (DateTime.UtcNow - dispatch.iteration.preparation.turn.turnStartedAt)
                : Timeout.InfiniteTimeSpan;

            toolCts.CancelAfter(dispatch.iteration.preparation.turn.hasHardTimeout && remainingHardDeadline > dispatch.iteration.preparation.turn.run.engine.ToolSilenceBudget
                ? remainingHardDeadline
                : dispatch.iteration.preparation.turn.run.engine.ToolSilenceBudget);
        }

        /// <summary>
        /// Gates run in order: withheld tools, the mission execution fence, procedure protection
        /// for side-effecting calls, recording the pending start, opening the workspace
        /// observation, and verifying the authorized plan. Any of them can throw, and then the tool
        /// is not invoked.
        /// </summary>
        public async Task<object> InvokeToolAsync(SydeTor.Agent.Catalog.ToolDescriptor tool, object input, CancellationToken token)
        {
            if (dispatch.iteration.preparation.turn.toolsWithheld)
                throw new ToolCallNotDispatchedException(
                    "The authenticated user withheld tools at a completed operation boundary; this call did not run.");
            Guid? missionObjective = dispatch.iteration.preparation.turn.run.session.TurnContext?.MissionObjectiveId;
            // A mission turn must supply ValidateMissionExecution. Without it the call fails with
            // InvalidOperationException instead of running unfenced.
            if (missionObjective is not null)
                await (
                        dispatch.iteration.preparation.turn.run.session.TurnContext!.ValidateMissionExecution
                            ?? throw new InvalidOperationException(
                                "A mission dispatch requires its durable host execution fence."))
                    .Invoke(token);
            token.ThrowIfCancellationRequested();
            // Only procedures with ProtectsEffects are consulted, and only for calls whose
            // effective side effect is not None. Read-only calls skip this step.
            if (dispatch.iteration.preparation.turn.procedure is {ProtectsEffects: true}
                && tool.EffectiveSideEffect(input) != ToolSideEffect.None)
                await dispatch.iteration.preparation.turn.procedure.BeforeDispatchAsync(
                        dispatch.call.Id,
                        token,
                        null,
                        null)
                    .ConfigureAwait(false);
            if (dispatch.iteration.preparation.turn.run.engine._pendingToolCalls is not null)
                await dispatch.iteration.preparation.turn.run.engine._pendingToolCalls.RecordStartedAsync(
                        dispatch.iteration.preparation.turn.run.session.ConversationId,
                        dispatch.call.Id,
                        token)
                    .ConfigureAwait(false);
            using ToolWorkspaceObservation? observation =
                await ToolWorkspaceObservation.BeginAsync(
                        dispatch.iteration.preparation.turn.run.engine._workspaceObserver,
                        dispatch.iteration.preparation.turn.run.session.TurnContext?.WorkspaceRoot,
                        tool,
                        input,
                        dispatch.iteration.preparation.turn.run.engine._logger,
                        token)
                    .ConfigureAwait(false);
            // Verification comes after every awaited gate, so the plan is compared with the input
            // and descriptor exactly as they will be invoked.
            dispatch.VerifyAuthorizedDispatch(tool, input);
            token.ThrowIfCancellationRequested();
            wasDispatched = true;
            // Without a configured accessor, a fresh AsyncLocal accessor is used.
            ICurrentTurnContextAccessor accessor =
                dispatch.iteration.preparation.turn.run.engine._turnContext
                ?? new AsyncLocalCurrentTurnContextAccessor();
            CurrentTurnContext? prior = accessor.Current;
            // The ambient context is copied with MissionInvocationIsBounded taken from this tool.
            // The finally block restores the prior value even when the tool throws.
            if (dispatch.iteration.preparation.turn.run.session.TurnContext is not null)
                accessor.Current = dispatch.iteration.preparation.turn.run.session.TurnContext with
                {
                    MissionInvocationIsBounded = tool.EnforcesMissionResourceBoundary
                };
            try
            {
                object? result = await tool.Invoke(input, token).ConfigureAwait(false);
                // The workspace is compared only after a successful invocation. If the tool
                // throws, workspaceChangeObserved keeps its previous value. The baseline was taken
                // before verification and invocation.
                if (observation is not null)
                {
                    workspaceChangeObserved = await observation.HasChangedAsync(token).ConfigureAwait(false);
                }

                return result;
            }
            finally
            {
                accessor.Current = prior;
            }
        }
    }

    private sealed class ExecutionDispatchState
    {
        /// <summary>
        /// Carries calls that need an acknowledgement before they run. RunScheduleAsync completes
        /// the writer when the schedule ends.
        /// </summary>
        public Channel<(ToolUsePart Call, TaskCompletionSource Acknowledged)>
                dispatchEvents;
        public DurableToolScheduler scheduler;
        public ToolScheduleIdentity identity;
        public ToolScheduleRequest[] requests;
        public CancellationTokenSource scheduledStop;
        public IterationState iteration;

        /// <summary>
        /// The descriptor is found by name through ResolveDispatchByRequestedName. A missing descriptor or Scheduling delegate
        /// yields a default ToolSchedulingCapability. The returned request defers all work to its
        /// delegate, which the scheduler runs.
        /// </summary>
        public ToolScheduleRequest CreateScheduleRequest(SydeTor.Abstractions.LlmRouting.ToolUsePart call)
        {
            SydeTor.Agent.Catalog.ToolDescriptor? descriptor = ToolUseAgentEngine.ResolveDispatchByRequestedName(iteration.preparation.turn.toolsById, call.Name);
            ToolSchedulingCapability capability = descriptor?.Scheduling?.Invoke(call.Input)
                                                  ?? new ToolSchedulingCapability();
            return new(
                call.Id,
                call.Name,
                call.Input,
                capability,
                async (token) =>
                {
                    // When AuthorizeDispatchAsync approves the call, it is published on the channel and execution
                    // waits until the reader completes the acknowledgement.
                    // RunContinuationsAsynchronously keeps the reader's completion from running
                    // this continuation inline. Cancelling the token stops the wait before the
                    // call executes.
                    if (await iteration.AuthorizeDispatchAsync(call).ConfigureAwait(false))
                    {
                        TaskCompletionSource acknowledged = new(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        await dispatchEvents.Writer.WriteAsync((call, acknowledged), token);
                        await acknowledged.Task.WaitAsync(token);
                    }

                    ToolUseAgentEngine.ExecutedToolCall execution =
                        await iteration.ExecuteOneToolCallAsync(call, token);
                    // The execution is stored by call id before the result is mapped. A timeout
                    // result replaces the normal result, and a timeout also counts as an error.
                    iteration.localExecutions[call.Id] = execution;
                    return new ScheduledToolResult(
                        execution.Timeout ?? execution.Result,
                        execution.IsError || execution.Timeout is not null,
                        execution.WasDispatched,
                        execution.RawResult is IToolExecutionEvidence evidence && evidence.LocalProcessCompleted,
                        iteration.preparation.turn.run.engine._toolProgress?.WasCancelledByUser(call.Id) ?? false,
                        execution.Timeout is not null)
                    {
                        WorkspaceChangeObserved = execution.WorkspaceChangeObserved,
                        PermissionDeniedByUser = execution.PermissionDeniedByUser
                    };
                })
            {
                // Each call gets its own cancellation token from queuedProgress.
                Cancellation = iteration.queuedProgress.Token(call.Id)
            };
        }

        /// <summary>
        /// The writer is completed in finally, so the reader loop ends whether the schedule
        /// returns, throws or is cancelled. TryComplete does not throw if the writer is already
        /// completed.
        /// </summary>
        public async Task<IReadOnlyList<ScheduledToolRecord>> RunScheduleAsync()
        {
            try
            {
                return await scheduler.RunAsync(
                    identity,
                    requests,
                    scheduledStop.Token);
            }
            finally
            {
                dispatchEvents.Writer.TryComplete();
            }
        }
    }

    private sealed class NativeCompactionState
    {
        public ChatToolUseRequest compactRequest;
        public CancellationToken cancellationToken;
        public TurnState turn;

        /// <summary>
        /// The request is marked as compaction and has its steering session and previous response
        /// id cleared, so the full transcript is sent instead of continuing a stored response. Tool
        /// calls are not required. The spread copies the transcript as it is at call time.
        /// </summary>
        public Task<ChatToolUseResponse> CompactAsync() => this.turn.run.engine._router.ChatWithToolsAsync(
            this.turn.run.session.Profile.RoutingFunctionType,
            this.compactRequest with
            {
                IsContextCompaction = true,
                SteeringSession = null,
                PreviousResponseId = null,
                Messages = [.. this.turn.providerTranscript],
                RequireToolCall = false
            },
            this.cancellationToken);
    }

    private sealed class ModelSelectionState
    {
        public LlmRouterOptions? admission;
        public TurnState turn;

        /// <summary>
        /// Selection always uses the "agent-chat" function and the authoritative user request. The
        /// admission options may be null.
        /// </summary>
        public Task<LlmModelSelection> SelectModelAsync() => this.turn.run.engine._router.SelectOptimalModelAsync(
            "agent-chat",
            this.turn.authoritativeUserRequest,
            this.admission);
    }

    private sealed class ContextPreparationState
    {
        public int iter;
        public TurnState turn;
    }

    private sealed partial class IterationState
    {
        public IReadOnlyList<AdaptiveReasoningChangedEvent>? adaptiveChanges;
        /// <summary>
        /// Both maps are concurrent, and localExecutions is written from scheduled delegates keyed
        /// by call id.
        /// </summary>
        public ConcurrentDictionary<string, string>? rejectedDispatches;
        public ConcurrentDictionary<string, ExecutedToolCall>? localExecutions;
        public ChatToolUseResponse response;
        public ToolUsePart? requiredEvidenceCall;
        public QueuedToolProgress queuedProgress;
        public HashSet<string>? resolvedCallIds;
        public ContextPreparationState preparation;
        public Func<ToolUsePart, bool> dispatchFilter;

        /// <summary>
        /// Replaces any earlier value with the current result of TryApplyAdaptiveTransitionAsync.
        /// </summary>
        public async Task CollectAdaptiveChangesAsync()
        {
            adaptiveChanges = await preparation.turn.TryApplyAdaptiveTransitionAsync().ConfigureAwait(false);
        }
    }
}
