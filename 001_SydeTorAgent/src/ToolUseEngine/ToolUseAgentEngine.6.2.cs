/*
 * Nested scope objects of the tool-use engine that hold state for one adaptive boundary, tool
 * call, scheduled dispatch, compaction, model admission, iteration, response or stream. Each scope
 * points to its parent (response to iteration to turn to run to engine), so its methods read and
 * write shared turn state through that chain instead of holding copies. Usage and route data flow
 * into the adaptive coordinator once a response ends. A tool call passes a dispatch gate, an
 * optional scheduler handshake over a channel, a re-check of its retained authorization, and then
 * invocation under a time lease with the turn context swapped in.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.Shared;
using SydeTor.Agent.Services;
using SydeTor.Agent.Permissions;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Personas;
using SydeTor.Abstractions.Reasoning;
using SydeTor.Abstractions.Sandbox;
using SydeTor.Utilities;
using SydeTor.LlmRouting.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LlmFunctionTypes = SydeTor.Abstractions.LlmRouting.LlmFunctionTypes;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed class AdaptiveBoundaryScope
    {
        /// <summary>
        /// Set only when a pending adaptive decision is recorded at this boundary; stays null when
        /// only the observed route is recorded.
        /// </summary>
        public AdaptiveReasoningChangedEvent? appliedEvent;
        public ResponseScope Response;

        internal async Task RecordAdaptiveUsageAndBoundaryAsync()
        {
            var turn = Response.Iteration.Turn;
            var engine = turn.Run.Engine;

            // Awaited before any adaptive state below is written.
            await turn.EnsureProductivityFabricTurnMutableAsync().ConfigureAwait(false);
            var usageReferences = new List<string>();
            // Drains every queued usage record; each coordinator call returns the state that feeds
            // the next one, so records apply in dequeue order, and their references are kept for
            // the boundary record.
            while (turn.physicalUsage.TryDequeue(out var usage))
            {
                turn.adaptive.State = await engine._adaptiveCoordinator
                    .RecordUsageAsync(turn.adaptive.State, usage, turn.Run.ct).ConfigureAwait(false);
                usageReferences.Add(usage.Reference);
            }

            // When the provider transcript contains any configuration-update part, both the
            // effective and the original effort are reset to the effort this response reports as
            // requested.
            if (turn.providerTranscript.SelectMany(m => m.Parts).Any(p => p is ResponsesConfigurationUpdatePart))
                turn.adaptive.EffectiveEffort = turn.adaptive.OriginalRequestEffort = Response.response.RequestedReasoningEffort;
            // The route describes the provider and model that actually answered; capability scores
            // come from the pending decision's After snapshot when present, otherwise from the
            // previous route, so they carry over across responses without a pending decision.
            turn.adaptiveRoute = new AdaptiveRouteState(Response.response.Provider, Response.response.Model, turn.adaptive.EffectiveEffort)
            {
                OriginalRequestEffort = turn.adaptive.OriginalRequestEffort,
                MinimumCapabilityScore = turn.adaptive.Pending?.After?.MinimumCapabilityScore ?? turn.adaptiveRoute?.MinimumCapabilityScore,
                CapabilityScore = turn.adaptive.Pending?.After?.CapabilityScore ?? turn.adaptiveRoute?.CapabilityScore,
                IsUserPinned = turn.explicitRoutePin
            };
            var pending = turn.adaptive.Pending;
            if (pending is not null)
            {
                turn.adaptive.State = await engine._adaptiveCoordinator.RecordBoundaryAsync(
                    turn.adaptive.State,
                    pending,
                    turn.adaptiveRoute,
                    turn.adaptiveBoundary,
                    turn.Run.ct,
                    usageReferences).ConfigureAwait(false);
                // Outcome and reason are read from the newest entry in Decisions after the
                // boundary is recorded; a null reason becomes an empty string.
                appliedEvent = new AdaptiveReasoningChangedEvent(
                    pending.Id, pending.Decision.Action.ToString(),
                    turn.adaptive.State.Decisions[^1].Outcome.ToString(),
                    turn.adaptive.State.Decisions[^1].OutcomeReason ?? "",
                    pending.Before?.Provider, pending.Before?.Model,
                    Response.response.Provider, Response.response.Model,
                    turn.adaptive.EffectiveEffort);
                // Cleared so a later boundary does not record the same pending decision again.
                turn.adaptive.Pending = null;
            }
            else
            {
                // With no pending decision, only the route that was observed is recorded.
                turn.adaptive.State = await engine._adaptiveCoordinator.RecordObservedRouteAsync(
                    turn.adaptive.State, turn.adaptiveRoute, turn.Run.ct).ConfigureAwait(false);
            }
        }
    }

    private sealed class ToolCallScope
    {
        public ToolUsePart call;
        public ResponseScope Response;

        /// <summary>
        /// Enforced only when the session requires declared tool arguments. Every condition must
        /// hold: a stored plan with validated input and checked required inputs, the very same
        /// descriptor instance, a freshly captured plan equal to the stored one, an unchanged
        /// typed-input hash and the same effective side effect. Any mismatch throws before the tool
        /// runs.
        /// </summary>
        internal void VerifyRetainedAuthorization(ToolDescriptor tool, object input)
        {
            var turn = Response.Iteration.Turn;
            if (!turn.Run.session.RequireDeclaredToolArguments) return;
            if (turn.dispatchPlans.TryGetValue(call.Id, out var plan)
                && plan.InputValidated
                && plan.RequiredInputsChecked
                && turn.dispatchDescriptors.TryGetValue(call.Id, out var descriptor)
                && ReferenceEquals(descriptor, tool)
                && ToolDispatchPolicy.Capture(call.Name, call.Input, tool, SerializerOptions, true) == plan
                && ToolDispatchPolicy.TypedInputHash(tool, input, SerializerOptions) == plan.TypedInputSha256
                && tool.EffectiveSideEffect(input) == plan.SideEffect)
                return;
            throw new InvalidOperationException("The retained tool input/descriptor/effect changed after authorization; no tool was invoked.");
        }
    }

    private sealed class ToolInvocationScope
    {
        /// <summary>
        /// Guards ArmToolLease so the cancellation deadline is set at most once per invocation.
        /// </summary>
        public bool toolLeaseArmed;
        public CancellationTokenSource toolCts;
        public bool wasDispatched;
        public bool workspaceChangeObserved;
        public ToolCallScope CallScope;

        /// <summary>
        /// With a hard timeout, the lease is the larger of the remaining turn time and the silence
        /// budget; without one, it is the silence budget. Example: a 10-minute hard timeout with 7
        /// minutes elapsed leaves 3 minutes, which beats a 1-minute budget; with 30 seconds left,
        /// or a negative remainder, the 1-minute budget applies.
        /// </summary>
        internal void ArmToolLease()
        {
            if (toolLeaseArmed) return;
            toolLeaseArmed = true;
            var turn = CallScope.Response.Iteration.Turn;
            var remaining = turn.hasHardTimeout
                ? turn.Run.session.Profile.HardTimeout - (DateTime.UtcNow - turn.turnStartedAt)
                : Timeout.InfiniteTimeSpan;
            toolCts.CancelAfter(turn.hasHardTimeout && remaining > turn.Run.Engine.ToolSilenceBudget
                ? remaining
                : turn.Run.Engine.ToolSilenceBudget);
        }

        /// <summary>
        /// Checks run in a fixed order before the tool is invoked: withheld tools, the mission
        /// execution fence, the procedure gate for effectful tools, recording the started call,
        /// starting the workspace observation, and re-verifying authorization. Any throw in these
        /// steps leaves wasDispatched false.
        /// </summary>
        internal async Task<object> InvokeToolAsync(ToolDescriptor tool, object input, CancellationToken token)
        {
            var turn = CallScope.Response.Iteration.Turn;
            var run = turn.Run;
            var engine = run.Engine;
            if (turn.toolsWithheld)
                throw new ToolCallNotDispatchedException("The authenticated user withheld tools at a completed operation boundary; this call did not run.");
            // A mission turn must supply its execution validator; a missing delegate throws
            // instead of dispatching.
            if (run.session.TurnContext?.MissionObjectiveId is not null)
                await (run.session.TurnContext.ValidateMissionExecution
                    ?? throw new InvalidOperationException("A mission dispatch requires its durable host execution fence.")).Invoke(token);
            token.ThrowIfCancellationRequested();
            // Only tools whose effective side effect for this input differs from the default pass
            // through the procedure's pre-dispatch step.
            if (turn.procedure is not null && turn.procedure.ProtectsEffects && tool.EffectiveSideEffect(input) != default(ToolSideEffect))
                await turn.procedure.BeforeDispatchAsync(CallScope.call.Id, token, null, null).ConfigureAwait(false);
            if (engine._pendingToolCalls is not null)
                await engine._pendingToolCalls.RecordStartedAsync(run.session.ConversationId, CallScope.call.Id, token).ConfigureAwait(false);

            // Started before invocation so HasChangedAsync can compare afterwards; the observation
            // may be null, and then no change is reported.
            using var observation = await ToolWorkspaceObservation.BeginAsync(
                engine._workspaceObserver, run.session.TurnContext?.WorkspaceRoot, tool, input, engine._logger, token).ConfigureAwait(false);
            // Placed after every await above so nothing can alter the retained input or descriptor
            // between this check and the invocation.
            CallScope.VerifyRetainedAuthorization(tool, input);
            token.ThrowIfCancellationRequested();
            wasDispatched = true;
            // Falls back to a fresh accessor when none is injected, so the swap and restore below
            // still pair up.
            ICurrentTurnContextAccessor accessor = engine._turnContext ?? new AsyncLocalCurrentTurnContextAccessor();
            var prior = accessor.Current;
            // Each invocation sees the turn context copied with a mission-boundary flag taken from
            // the tool itself.
            if (run.session.TurnContext is not null)
                accessor.Current = run.session.TurnContext with { MissionInvocationIsBounded = tool.EnforcesMissionResourceBoundary };
            try
            {
                var result = await tool.Invoke(input, token).ConfigureAwait(false);
                // The workspace change check runs only after a successful invocation.
                if (observation is not null)
                    workspaceChangeObserved = await observation.HasChangedAsync(token).ConfigureAwait(false);
                return result;
            }
            finally
            {
                // Restores the previous context even when the tool throws or is cancelled.
                accessor.Current = prior;
            }
        }
    }

    private sealed class ScheduledDispatchScope
    {
        /// <summary>
        /// Each entry pairs an approved call with an acknowledgement the reader must complete
        /// before the call executes.
        /// </summary>
        public Channel<(ToolUsePart Call, TaskCompletionSource Ack)> dispatchEvents;
        public DurableToolScheduler scheduler;
        public ToolScheduleIdentity identity;
        public ToolScheduleRequest[] requests;
        public CancellationTokenSource scheduledStop;
        public ResponseScope Response;

        internal ToolScheduleRequest CreateScheduleRequest(ToolUsePart call)
        {
            // An unknown tool name, or a tool without a scheduling delegate, gets a default
            // scheduling capability.
            var tool = FindToolByName(Response.Iteration.Turn.toolsById, call.Name);
            var scheduling = tool is null
                ? new ToolSchedulingCapability()
                : tool.Scheduling?.Invoke(call.Input) ?? new ToolSchedulingCapability();
            return new ToolScheduleRequest(call.Id, call.Name, call.Input, scheduling, async token =>
            {
                // When MayDispatchAsync returns false, the channel handshake is skipped, but
                // ExecuteOneToolCallAsync still runs for the call.
                if (await Response.MayDispatchAsync(call).ConfigureAwait(false))
                {
                    // Continuations run asynchronously, so completing the ack does not run this
                    // call's execution inline on the reader's thread.
                    var ack = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    await dispatchEvents.Writer.WriteAsync((call, ack), token);
                    await ack.Task.WaitAsync(token);
                }
                var execution = await Response.ExecuteOneToolCallAsync(call, token);
                Response.localExecutions[call.Id] = execution;
                // A timeout message takes the place of the result and also counts as an error.
                return new ScheduledToolResult(
                    execution.Timeout ?? execution.Result,
                    execution.IsError || execution.Timeout != null,
                    execution.WasDispatched,
                    (execution.RawResult as IToolExecutionEvidence)?.LocalProcessCompleted ?? false,
                    Response.Iteration.Turn.Run.Engine._toolProgress?.WasCancelledByUser(call.Id) ?? false,
                    execution.Timeout != null)
                {
                    WorkspaceChangeObserved = execution.WorkspaceChangeObserved,
                    PermissionDeniedByUser = execution.PermissionDeniedByUser
                };
            })
            {
                // Each request is cancelled through its own per-call token from the queued
                // progress.
                Cancellation = Response.queuedProgress.Token(call.Id)
            };
        }

        internal async Task<IReadOnlyList<ScheduledToolRecord>> RunSchedulerAsync()
        {
            try
            {
                return await scheduler.RunAsync(identity, requests, scheduledStop.Token, null);
            }
            finally
            {
                // Completing the writer in finally lets the channel reader finish even when the
                // scheduler throws.
                dispatchEvents.Writer.TryComplete();
            }
        }
    }

    private sealed class CompactionScope
    {
        public ChatToolUseRequest compactRequest;
        public CancellationToken cancellationToken;
        public TurnLoopState Turn;

        /// <summary>
        /// Sends a copy of the request flagged as compaction, without steering or a previous
        /// response id, with tool calls not required and a snapshot of the current provider
        /// transcript.
        /// </summary>
        internal Task<ChatToolUseResponse> SendCompactionRequestAsync()
            => Turn.Run.Engine._router.ChatWithToolsAsync(
                Turn.Run.session.Profile.RoutingFunctionType,
                compactRequest with
                {
                    IsContextCompaction = true,
                    SteeringSession = null,
                    PreviousResponseId = null,
                    Messages = Turn.providerTranscript.ToArray(),
                    RequireToolCall = false
                },
                cancellationToken);
    }

    private sealed class AdmissionScope
    {
        public LlmRouterOptions admission;
        public TurnLoopState Turn;

        /// <summary>
        /// Selection uses the fixed "agent-chat" key and the authoritative user request, not the
        /// latest transcript text.
        /// </summary>
        internal Task<LlmModelSelection> SelectModelAsync()
            => Turn.Run.Engine._router.SelectOptimalModelAsync("agent-chat", Turn.authoritativeUserRequest, admission);
    }

    private sealed class IterationScope
    {
        public int iter;
        public TurnLoopState Turn;
    }

    private sealed partial class ResponseScope
    {
        public IReadOnlyList<AdaptiveReasoningChangedEvent> adaptiveChanges;
        /// <summary>
        /// Keyed by call id; holds the message reported in place of running that call.
        /// </summary>
        public ConcurrentDictionary<string, string> rejectedDispatches;
        public ConcurrentDictionary<string, ExecutedToolCall> localExecutions;
        public ChatToolUseResponse response;
        public ToolUsePart requiredEvidenceCall;
        public QueuedToolProgress queuedProgress;
        public HashSet<string> resolvedCallIds;
        public IterationScope Iteration;

        internal async Task LoadAdaptiveChangesAsync()
        {
            adaptiveChanges = await Iteration.Turn.CollectAdaptiveChangesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the checks in order and stops at the first rejection, storing its reason. A reason
        /// already stored for the call blocks it without asking the mission validator again.
        /// </summary>
        internal async Task<bool> MayDispatchAsync(ToolUsePart call)
        {
            var turn = Iteration.Turn;
            var run = turn.Run;
            if (turn.procedure?.MayDispatch(call.Name, call.Input) == false)
            {
                rejectedDispatches[call.Id] = "This state-changing step already completed. Continue from its confirmed result instead of repeating it.";
                return false;
            }
            // Under a mission budget, dispatch needs a scheduler factory, a profile id and a turn
            // id.
            if (MissionBudgetExecutionScope.Current is not null
                && (run.Engine._schedulerFactory is null
                    || run.session.TurnContext?.ProfileId is null
                    || run.session.TurnId is null))
            {
                rejectedDispatches[call.Id] = "Configured mission budget requires durable tool scheduling with a profile and turn identity.";
                return false;
            }
            if (rejectedDispatches.ContainsKey(call.Id)) return false;
            var validateDispatch = run.session.TurnContext?.ValidateMissionToolDispatchAsync;
            // The validator signals a rejection with a non-null string; null lets the call
            // proceed.
            if (validateDispatch is not null
                && await validateDispatch(call.Name, call.Input.ToJsonString(), run.ct).ConfigureAwait(false) is { } rejection)
            {
                rejectedDispatches[call.Id] = rejection;
                return false;
            }
            return true;
        }

        /// <summary>
        /// True for every non-tool part and for the response's first tool call, matched by
        /// reference, not by id.
        /// </summary>
        internal bool IsNonToolPartOrFirstCall(ChatContentPart part)
            => part is not ToolUsePart toolUse || ReferenceEquals(toolUse, response.ToolCalls[0]);

        /// <summary>
        /// Matches only by tool name, ignoring case; arguments are not compared.
        /// </summary>
        internal bool MatchesRequiredEvidence(ToolUsePart call)
            => call.Name.Equals(requiredEvidenceCall.Name, StringComparison.OrdinalIgnoreCase);

        internal bool IsUnresolved(ToolUsePart item)
            => !resolvedCallIds.Contains(item.Id);
    }

    private sealed partial class StreamScope
    {
        public AgentVisionRecovery recovery;
        public ContextWindowBudget? contextBudget;
        public IAsyncEnumerator<ToolUseStreamEvent> enumerator;
        public Exception? streamFailure;
        public ResponseScope Response;

        internal bool IsRecoveryTool(ToolDescriptor t)
            => t.ToolId == recovery.RequiredToolId;

        internal Task<string> RecoverVisionAsync()
        {
            var turn = Response.Iteration.Turn;
            return recovery.RecoverAsync(turn.pinnedProvider, turn.pinnedModel, turn.Run.ct);
        }

        /// <summary>
        /// A MaxRequestBytes of zero or less means no byte cap. Example: with a cap of 4000, a size
        /// of 5000 fails; a size of 3000 passes unless a context budget exists and reports pressure
        /// at that size.
        /// </summary>
        internal bool FitsRequestBudget(int size)
        {
            var profile = Response.Iteration.Turn.Run.session.Profile;
            if (profile.MaxRequestBytes <= 0 || size <= profile.MaxRequestBytes)
            {
                if (!contextBudget.HasValue) return true;
                return !contextBudget.Value.UnderPressure(size);
            }
            return false;
        }

        /// <summary>
        /// Wraps the ValueTask as a Task so callers can combine it with other tasks.
        /// </summary>
        internal Task<bool> MoveNextStreamEventAsync()
            => enumerator.MoveNextAsync().AsTask();
    }
}
