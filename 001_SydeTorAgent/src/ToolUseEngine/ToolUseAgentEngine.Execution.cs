/*
 * Decides whether each requested tool call may run, checking in a fixed order and storing the
 * first refusal reason in rejectedDispatches under the call id. StreamAttemptScope checks request
 * size against the profile byte limit and an optional context budget. On a provider failure it
 * folds queued usage into the adaptive state, then records a failure observation. NativeToolScope
 * authorizes a call, performs a dispatch handshake, runs the call and packs the outcome as a
 * ScheduledToolResult. TranscriptToolResultRepair finds tool requests that have no result and
 * appends error results for them.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using SydeTor.Abstractions;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.Computer;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Ontology;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting.Models;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class IterationState
    {
    /// <summary>
    /// Decides whether a tool call may be dispatched. A refusal records its reason under the
    /// call's id and returns false.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> AuthorizeDispatchAsync(SydeTor.Abstractions.LlmRouting.ToolUsePart call)
    {
      // A null procedure yields null here, which is not false, so only an explicit false from
      // MayDispatch refuses the call.
      if (this.preparation.turn.procedure?.MayDispatch(call.Name, call.Input) == false)
      {
        this.rejectedDispatches[call.Id] = "This state-changing step already completed. Continue from its confirmed result instead of repeating it.";
        return false;
      }

      // While a mission budget scope is active, the call needs a scheduler factory, a profile id
      // and a turn id; missing any one of them refuses it.
      if (MissionBudgetExecutionScope.Current != null && (this.preparation.turn.run.engine._schedulerFactory == null || !(this.preparation.turn.run.session.TurnContext?.ProfileId).HasValue || this.preparation.turn.run.session.TurnId == null))
      {
        this.rejectedDispatches[call.Id] = "Configured mission budget requires durable tool scheduling with a profile and turn identity.";
        return false;
      }

      // A reason already stored under this id refuses the call without asking the mission
      // authority again.
      if (this.rejectedDispatches.ContainsKey(call.Id))
        return false;

      // The authority returns null to allow a call and a reason string to refuse it; when there is
      // no authority, the call is allowed.
      System.Func<string, string, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> missionToolAuthority = this.preparation.turn.run.session.TurnContext?.ValidateMissionToolDispatchAsync;
      string str;
      if (missionToolAuthority != null && (str = await missionToolAuthority(call.Name, call.Input.ToJsonString(), this.preparation.turn.run.ct).ConfigureAwait(false)) != null)
      {
        this.rejectedDispatches[call.Id] = str;
        return false;
      }

      return true;
    }

    internal bool IsFirstCallOrNonToolPart(SydeTor.Abstractions.LlmRouting.ChatContentPart part)
    {
      // True for every non-tool part, and for a tool part only when it is the very instance at
      // ToolCalls[0]; an equal copy does not count.
      return !(part is SydeTor.Abstractions.LlmRouting.ToolUsePart toolUsePart) || ReferenceEquals(toolUsePart, this.response.ToolCalls[0]);
    }

    internal bool MatchesRequiredEvidence(SydeTor.Abstractions.LlmRouting.ToolUsePart call)
    {
      // Compares only the tool name, ignoring case; the call's input plays no part.
      return call.Name.Equals(this.requiredEvidenceCall.Name, System.StringComparison.OrdinalIgnoreCase);
    }

    internal bool IsUnresolved(SydeTor.Abstractions.LlmRouting.ToolUsePart item) => !this.resolvedCallIds.Contains(item.Id);
    }

    private sealed class StreamAttemptScope { public AgentVisionRecovery recovery; public ContextWindowBudget? contextBudget; public IAsyncEnumerator<ToolUseStreamEvent> enumerator; public Exception streamFailure; public ToolUseAgentEngine.IterationState dispatch; public Func<System.Threading.Tasks.Task<bool>> advance;
      internal bool IsRequiredRecoveryTool(ToolDescriptor t) => t.ToolId == recovery.RequiredToolId;

      internal System.Threading.Tasks.Task<string> RecoverVisionAsync() => recovery.RecoverAsync(dispatch.preparation.turn.pinnedProvider, dispatch.preparation.turn.pinnedModel, dispatch.preparation.turn.run.ct);

      internal bool FitsRequestBudget(int size)
      {
        // A MaxRequestBytes of zero or less means no byte limit; with a limit of 1000, a size of
        // 1200 fails.
        if ((dispatch.preparation.turn.run.session.Profile.MaxRequestBytes > 0) && (size > dispatch.preparation.turn.run.session.Profile.MaxRequestBytes))
          return false;

        // With no context budget, only the byte limit applies.
        ContextWindowBudget? budget = contextBudget;
        return !budget.HasValue || !budget.GetValueOrDefault().UnderPressure(size);
      }

      internal System.Threading.Tasks.Task<bool> MoveNextAsync() => enumerator.MoveNextAsync().AsTask();

      internal async System.Threading.Tasks.Task RecordProviderFailureAsync()
      {
        await dispatch.preparation.turn.RefreshAdaptiveAuthorityAsync().ConfigureAwait(false);

        // Usage records are drained in queue order, each result becoming the state passed to the
        // next call, so the order must hold.
        while (dispatch.preparation.turn.physicalUsage.TryDequeue(out AdaptiveUsageReference usage))
        {
          AdaptiveAgentContext adaptive = dispatch.preparation.turn.adaptive;
          adaptive.State = await dispatch.preparation.turn.run.engine._adaptiveCoordinator.RecordUsageAsync(dispatch.preparation.turn.adaptive.State, usage, dispatch.preparation.turn.run.ct).ConfigureAwait(false);
        }

        // Sequence is always zero, and the GUID in "N" form gives each failure a distinct evidence
        // id.
        AdaptiveReasoningObservation observation = new AdaptiveReasoningObservation
        {
          WorkId = dispatch.preparation.turn.adaptive.State.Identity.WorkId,
          Sequence = 0L,
          EvidenceId = "provider-failure:" + Guid.NewGuid().ToString("N"),
          Failure = AdaptiveProviderFailure.Classify(streamFailure),
          Evidence = AdaptiveContextEvidence.Classify(dispatch.preparation.turn.adaptive.RequiresPersonalEvidence, dispatch.preparation.turn.run.session.WorkingContext.SourcePacks, dispatch.preparation.turn.run.session.WorkingContext.SourceProofComplete && dispatch.preparation.turn.run.session.WorkingContext.UnprovenSourceCallIds.Count == 0)
        };
        AdaptiveAgentContext observed = dispatch.preparation.turn.adaptive;
        observed.State = await dispatch.preparation.turn.run.engine._adaptiveCoordinator.ObserveAsync(dispatch.preparation.turn.adaptive.State, observation, dispatch.preparation.turn.adaptiveRoute, dispatch.preparation.turn.BuildRouterOptions(), dispatch.preparation.turn.authoritativeUserRequest, dispatch.preparation.turn.adaptive.BudgetReference, dispatch.preparation.turn.run.ct).ConfigureAwait(false);
      }
    }

    private sealed class NativeToolScope { public NativeAsyncToolReadyEvent ready; public TaskCompletionSource nativeDispatch; public TaskCompletionSource nativeAcknowledged; public ToolUseAgentEngine.StreamAttemptScope stream;
      internal async Task<ScheduledToolResult> ExecuteNativeAsync(CancellationToken token)
      {
        // Only the dispatch handshake depends on authorization; the execution below runs in both
        // cases.
        if (await stream.dispatch.AuthorizeDispatchAsync(ready.Call).ConfigureAwait(false))
        {
          nativeDispatch.TrySetResult();
          // Cancelling the token ends this wait with an exception, so the execution below is not
          // reached.
          await nativeAcknowledged.Task.WaitAsync(token);
        }
        ToolUseAgentEngine.ExecutedToolCall executedToolCall = await stream.dispatch.ExecuteOneToolCallAsync(ready.Call, token);
        // The outcome is stored by call id, replacing any earlier entry for the same id.
        stream.dispatch.localExecutions[ready.Call.Id] = executedToolCall;
        IToolExecutionEvidence evidence = executedToolCall.RawResult as SydeTor.Agent.Catalog.IToolExecutionEvidence;
        // A timeout message replaces the result and counts as an error. With no evidence or no
        // progress tracker, the local-completion and user-cancelled flags fall back to false.
        return new ScheduledToolResult(executedToolCall.Timeout ?? executedToolCall.Result, executedToolCall.IsError || executedToolCall.Timeout is not null, executedToolCall.WasDispatched, evidence?.LocalProcessCompleted ?? false, stream.dispatch.preparation.turn.run.engine._toolProgress?.WasCancelledByUser(ready.Call.Id) ?? false, executedToolCall.Timeout is not null);
      }
    }

    private sealed class FirstCallMatch { public ToolUsePart firstCall; public ToolDescriptor resolvedTool;
      internal bool MatchesToolId(ToolDescriptor tool) => tool.ToolId.Equals(firstCall.Name, StringComparison.OrdinalIgnoreCase);

      /// <summary>
      /// For example, a tool id "web.search" becomes "web_search" and matches a call with that
      /// name, ignoring case.
      /// </summary>
      internal bool MatchesSanitizedToolId(ToolDescriptor tool) => tool.ToolId.Replace('.', '_').Equals(firstCall.Name, StringComparison.OrdinalIgnoreCase);

      internal bool MatchesResolvedTool(ToolDescriptor tool) => tool.ToolId.Equals(resolvedTool.ToolId, StringComparison.OrdinalIgnoreCase);
    }
}
