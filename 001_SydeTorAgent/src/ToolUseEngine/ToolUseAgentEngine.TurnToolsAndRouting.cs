/*
 * Holds the per-conversation working state a turn runs against: which tools are active or
 * discoverable, whether tools are withheld, the dispatch plans and descriptors captured per call
 * id, the pinned provider and model, and the adaptive reasoning state and queues.
 * BuildRouterOptions assembles routing from this state and folds in BuildTaskDemand.
 * CanActivateTool gates dynamic activation through TryActivateDiscoverableTool.
 * LoadAdaptiveStateAsync loads adaptive state, RefreshAdaptiveAuthorityAsync keeps it aligned with
 * mission authority, and RunAdaptiveSafelyAsync absorbs its failures by dropping adaptation. Once
 * WithholdToolsIfRequested sets the withhold flag, no shown code clears it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.Procedures;
using SydeTor.Skills;

using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class TurnState
    {
        /// <summary>
        /// Estimates input tokens at about four characters each, with the +3 rounding up. For
        /// example, 10,000 prompt, 2,000 context and 401 request characters give (12,401 + 3) / 4 =
        /// 3,101 tokens. The sum is computed in long and clamped before the int cast, so huge
        /// prompts cannot overflow. Tool-result tokens are requested only when tools are offered.
        /// The result is merged with the session's own routing demand.
        /// </summary>
        internal LlmTaskDemand BuildTaskDemand(bool toolsOffered)
        {
            LlmTaskDemand routingDemand = run.session.RoutingDemand;
            long systemPromptLength = run.session.Profile.SystemPrompt?.Length ?? 0;
            int? turnContextLength = run.session.WorkingContext?.EphemeralTurnContextBlock?.Length;
            var demand = new LlmTaskDemand
            {
                IrreducibleInputTokens = (int)Math.Min(int.MaxValue,
                    (systemPromptLength + turnContextLength.GetValueOrDefault() + routingUserRequest.Length + 3L) / 4L),
                ExpectedToolResultTokens = toolsOffered ? ExpectedToolRoundTokens : null,
            };
            return LlmTaskDemand.Merge(routingDemand, demand);
        }

        /// <summary>
        /// Compaction needs three things: a transcript digest that differs from the last compaction
        /// input, a configured compactor, and a positive safe boundary. The boundary search starts
        /// at the later of the turn's first provider message and the fourth-from-last message, so a
        /// 20-message transcript whose turn starts at 10 searches from 16.
        /// </summary>
        internal bool CanCompactWorkingContext()
        {
            return WorkingContextCodec.Digest(providerTranscript) != lastCompactionInputDigest
                && run.engine._workingContextCompactor != null
                && WorkingContextCodec.SafeBoundary(providerTranscript, Math.Max(currentTurnProviderStart, providerTranscript.Count - 4)) > 0;
        }

        /// <summary>
        /// Withholding overrides everything else. Otherwise a tool passes when no repair authority
        /// is set, when the user request is authorized, when the tool has a ResolveSideEffect hook,
        /// or when the policy allows its declared side effect.
        /// </summary>
        internal bool CanActivateTool(ToolDescriptor tool)
        {
            if (toolsWithheld)
            {
                return false;
            }

            AgentRepairAuthority repairAuthority = run.session.RepairAuthority;
            return repairAuthority == null
                || run.session.UserRequestAuthorized
                || tool.ResolveSideEffect != null
                || RepairAuthorityPolicy.Evaluate(repairAuthority, tool, tool.SideEffect, false, null).Allowed;
        }

        /// <summary>
        /// Offered, discoverable and searched tools are judged on the withhold flag alone; the
        /// descriptor is not consulted.
        /// </summary>
        internal bool AllowsOfferedTool(ToolDescriptor tool)
        {
            return !toolsWithheld;
        }

        internal bool AllowsDiscoverableTool(ToolDescriptor tool)
        {
            return !toolsWithheld;
        }

        internal bool IsRequiredFirstTool(ToolDescriptor tool)
        {
            return tool.ToolId.Equals(requiredFirstToolId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up active tools first, then discoverable ones, and captures a plan even when no
        /// descriptor is found. Plans and descriptors are stored only under a non-blank call id, so
        /// a call without an id still gets an event but leaves nothing to look up later. The input
        /// is deep-cloned so the event does not share nodes with the call. The cast throws if the
        /// input is not a JSON object.
        /// </summary>
        internal ToolCallStartedEvent CaptureToolCallStart(ToolUsePart call)
        {
            ToolDescriptor descriptor = ResolveDispatchByRequestedName(toolsById, call.Name) ?? ResolveDispatchByRequestedName(discoverableToolsById, call.Name);
            ToolDispatchPlan plan = ToolDispatchPolicy.Capture(call.Name, call.Input, descriptor, SerializerOptions, run.session.RequireDeclaredToolArguments);
            if (!string.IsNullOrWhiteSpace(call.Id))
            {
                dispatchPlans[call.Id] = plan;
            }

            if (!string.IsNullOrWhiteSpace(call.Id) && descriptor is not null)
            {
                dispatchDescriptors[call.Id] = descriptor;
            }

            return new ToolCallStartedEvent(call.Id, plan.CanonicalName ?? call.Name, (JsonObject)call.Input.DeepClone())
            {
                DispatchPlan = plan,
            };
        }

        /// <summary>
        /// Fails if the tool is already active, is not discoverable, or is not permitted. On
        /// success it joins both the lookup and the definitions sent to the model, so later router
        /// options report RequiresToolUse.
        /// </summary>
        internal bool TryActivateDiscoverableTool(string toolId)
        {
            if (toolsById.ContainsKey(toolId)
                || !discoverableToolsById.TryGetValue(toolId, out ToolDescriptor tool)
                || !CanActivateTool(tool))
            {
                return false;
            }

            toolsById.Add(tool.ToolId, tool);
            toolDefs.Add(ToChatToolDefinition(tool));
            run.engine._logger.LogInformation(
                "Activated profile-authorized tool {Tool} dynamically for conversation {Conversation}.",
                tool.ToolId, run.session.ConversationId);
            return true;
        }

        /// <summary>
        /// An id missing from the discoverable set returns false even if that tool is active.
        /// </summary>
        internal bool IsExternalDataTool(string id)
        {
            if (!discoverableToolsById.TryGetValue(id, out ToolDescriptor tool))
            {
                return false;
            }

            return tool.DataAccess is ToolDataAccessClass.Communication or ToolDataAccessClass.UnclassifiedExternal;
        }

        /// <summary>
        /// Tool use stays required while any definition remains; this stops once withholding clears
        /// the definitions. Vision is required when any transcript message carries an image.
        /// </summary>
        internal LlmRouterOptions BuildRouterOptions()
        {
            return new LlmRouterOptions
            {
                ModelRequest = run.session.ModelRequest?.Snapshot(),
                OverrideProvider = pinnedProvider,
                OverrideModel = pinnedModel,
                OverrideProvenance = pinnedProvenance,
                SessionId = run.session.ConversationId,
                TurnId = run.session.TurnId,
                RequestCancellationToken = run.ct,
                RequiresToolUse = toolDefs.Count > 0,
                RequiresVision = TranscriptContainsImage(providerTranscript),
                RoutingUserText = routingUserRequest,
                Interactivity = run.session.Interactivity,
                TaskDemand = BuildTaskDemand(toolDefs.Count > 0),
                DisableFallback = run.session.DisableRouteFallback,
                MinimumCapabilityScore = adaptiveRoute?.MinimumCapabilityScore,
            };
        }

        /// <summary>
        /// Cancellation is rethrown only when this conversation's token was cancelled. Any other
        /// failure, including cancellation from another token, is logged and disables adaptation:
        /// state, pending decision and queued observations are cleared. After that,
        /// RefreshAdaptiveAuthorityAsync returns early.
        /// </summary>
        internal async Task RunAdaptiveSafelyAsync(Func<Task> work)
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                run.engine._logger.LogWarning(ex, "Adaptive reasoning state unavailable; continuing the admitted request without further adaptation.");
                if (adaptive != null)
                {
                    adaptive.State = null;
                    adaptive.Pending = null;
                }

                adaptiveQueue.Clear();
            }
        }

        /// <summary>
        /// Refreshes authority through the working context's callback when one is set. If the
        /// digest changed and a coordinator exists, the state is reloaded under the same identity
        /// and pending work is discarded. Otherwise, including a changed digest with no
        /// coordinator, only the authority record is swapped in, which can carry a newer mission
        /// state version.
        /// </summary>
        internal async Task RefreshAdaptiveAuthorityAsync()
        {
            if (adaptive?.State is null)
            {
                return;
            }

            WorkingContextState working = run.session.WorkingContext;
            if (working is null)
            {
                return;
            }

            var refreshAuthority = working.RefreshAuthorityAsync;
            if (refreshAuthority != null)
            {
                working.Authority = await refreshAuthority(run.ct).ConfigureAwait(false);
            }

            var authority = new AdaptiveWorkAuthority(working.Authority.Digest, working.Authority.MissionStateVersion, "agent-chat");
            if (adaptive.State.Authority.Digest != authority.Digest && run.engine._adaptiveCoordinator is not null)
            {
                adaptive.State = await run.engine._adaptiveCoordinator.LoadAsync(adaptive.State.Identity, authority, run.ct).ConfigureAwait(false);
                adaptive.Pending = null;
                adaptiveQueue.Clear();
            }
            else
            {
                adaptive.State = adaptive.State with { Authority = authority };
            }
        }

        /// <summary>
        /// Checks none of adaptive, adaptiveWorking or the coordinator for null, so callers must
        /// have set all three.
        /// </summary>
        internal async Task LoadAdaptiveStateAsync()
        {
            adaptive.State = await run.engine._adaptiveCoordinator.LoadAsync(
                new AdaptiveWorkIdentity(adaptiveWorking.Identity.ProfileId, run.session.ConversationId, adaptiveWorking.Identity.MissionId),
                new AdaptiveWorkAuthority(adaptiveWorking.Authority.Digest, adaptiveWorking.Authority.MissionStateVersion, "agent-chat"),
                run.ct).ConfigureAwait(false);

            // When the stored state has no route, a route is built from the pinned provider and
            // model, but only if both are set.
            adaptiveRoute = adaptive.State.CurrentRoute
                ?? (pinnedProvider != null && pinnedModel != null ? new AdaptiveRouteState(pinnedProvider, pinnedModel, null) : null);
            adaptive.EffectiveEffort = adaptiveRoute?.Effort;
            // If the transcript already holds a ResponsesConfigurationUpdatePart, the route's
            // recorded original effort is preferred. Otherwise its current effort counts as the
            // original.
            adaptive.OriginalRequestEffort = providerTranscript.SelectMany(m => m.Parts).Any(p => p is ResponsesConfigurationUpdatePart)
                ? adaptiveRoute?.OriginalRequestEffort ?? adaptiveRoute?.Effort
                : adaptiveRoute?.Effort;

            // Only a stored route, never the synthetic one, replaces the pin and marks it
            // adaptive; ReleaseAdaptivePin can later undo this.
            if (allowAnyProviderFallback && adaptive.State.CurrentRoute is { } currentRoute)
            {
                pinnedProvider = currentRoute.Provider;
                pinnedModel = currentRoute.Model;
                pinnedProvenance = LlmOverrideProvenance.Adaptive;
            }

            foreach (AdaptiveReasoningObservation observation in adaptive.InitialObservations)
            {
                adaptiveQueue.Enqueue(observation);
            }
        }

        internal bool IsUnresolvedDecision(AdaptiveDecisionRecord decision)
        {
            // A record whose own outcome is not pending is never unresolved. A pending record
            // stays unresolved until another record for the same decision has a settled outcome.
            return decision.Outcome == AdaptiveDecisionOutcome.Pending
                && !adaptive.State.Decisions.Any(t => t.Decision == decision.Decision && t.Outcome != AdaptiveDecisionOutcome.Pending);
        }

        /// <summary>
        /// Clears the pin whatever its provenance, but only when any-provider fallback is allowed,
        /// the same condition under which an adaptive pin is set.
        /// </summary>
        internal void ReleaseAdaptivePin()
        {
            if (!allowAnyProviderFallback)
            {
                return;
            }

            pinnedProvider = null;
            pinnedModel = null;
            pinnedProvenance = LlmOverrideProvenance.None;
        }

        /// <summary>
        /// When any delivered message asks to withhold tools, this sets the flag, abandons any
        /// procedure and empties every tool map and definition list. Dispatch plans and descriptors
        /// already captured are left in place.
        /// </summary>
        internal void WithholdToolsIfRequested(GoalDelivery delivery)
        {
            if (toolsWithheld
                || !delivery.Messages.Any(message => UserToolUseRestriction.WithholdsAuthenticatedOriginal(message.Text, true)))
            {
                return;
            }

            toolsWithheld = true;
            procedure?.Abandon();
            toolsById.Clear();
            discoverableToolsById.Clear();
            toolDefs.Clear();
        }

        /// <summary>
        /// Prefers a reference match on the current user message, scanning from the end. If that
        /// object is no longer present, it tries the position CurrentTurnMessageCount() from the end, accepted only
        /// when in range and a user message. -1 means not found.
        /// </summary>
        internal int FindCurrentUserMessageIndex(IReadOnlyList<ChatMessage> messages)
        {
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(messages[i], run.userMessage))
                {
                    return i;
                }
            }

            int index = messages.Count - CurrentTurnMessageCount();
            if (index >= 0 && index < messages.Count && messages[index].Role == ChatRole.User)
            {
                return index;
            }

            return -1;
        }

        /// <summary>
        /// Trims to the limit TranscriptWindowFor gives for adaptiveTranscriptMessageLimit, then locates the user
        /// message within the trimmed list for turn freshness. Evidence synthesis replaces the
        /// result only when evidence is flagged and its text is non-blank.
        /// </summary>
        internal IReadOnlyList<ChatMessage> BuildRequestMessages()
        {
            List<ChatMessage> trimmed = TrimTranscript(providerTranscript, TranscriptWindowFor(adaptiveTranscriptMessageLimit));
            IReadOnlyList<ChatMessage> requestMessages = BuildRequestMessagesWithTurnFreshness(trimmed, run.session.WorkingContext, FindCurrentUserMessageIndex(trimmed));
            if (!hasRequiredEvidenceForSynthesis || string.IsNullOrWhiteSpace(requiredEvidenceResultForSynthesis))
            {
                return requestMessages;
            }

            return BuildRequiredEvidenceSynthesisMessages(run.userMessage, requiredEvidenceResultForSynthesis, requestMessages);
        }

        internal Task RecordPhysicalUsageAsync(LlmUsageCompletion usage)
        {
            // A durably recorded usage with a positive id becomes "usage:" plus the id. Otherwise
            // a non-empty physical call id becomes "physical:" plus 32 hex digits. With neither,
            // the usage is not queued.
            string reference = usage.WasDurablyRecorded && usage.UsageId is > 0L
                ? "usage:" + usage.UsageId
                : usage.PhysicalCallId is { } physicalCallId && physicalCallId != Guid.Empty
                    ? "physical:" + physicalCallId.ToString("N")
                    : null;

            if (reference != null)
            {
                // Counts survive when measurement is complete or the count is positive, so an
                // incomplete zero becomes null. Cost survives only a complete measurement.
                long? inputTokens = usage.MeasurementComplete || usage.InputTokens > 0 ? usage.InputTokens : null;
                long? outputTokens = usage.MeasurementComplete || usage.OutputTokens > 0 ? usage.OutputTokens : null;
                decimal? estimatedCost = usage.MeasurementComplete ? usage.EstimatedCost : null;
                double? responseTimeMs = usage.ResponseTimeMs;
                physicalUsage.Enqueue(new AdaptiveUsageReference(
                    reference,
                    usage.Provider,
                    usage.Model,
                    inputTokens,
                    outputTokens,
                    estimatedCost,
                    responseTimeMs,
                    usage.WasSuccessful));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Unknown tools yield null. A tool without a resolver yields its declared side effect, and
        /// so does one whose input fails deserialization or resolution with a listed exception
        /// type.
        /// </summary>
        internal ToolSideEffect? ResolveCallSideEffect(ToolUsePart call)
        {
            ToolDescriptor tool = ResolveDispatchByRequestedName(toolsById, call.Name) ?? ResolveDispatchByRequestedName(discoverableToolsById, call.Name);
            if (tool is null)
            {
                return null;
            }

            if (tool.ResolveSideEffect == null)
            {
                return tool.SideEffect;
            }

            try
            {
                return tool.EffectiveSideEffect(DeserializeInput(call.Input, tool.InputType));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                return tool.SideEffect;
            }
        }

        internal PendingToolCall ToPendingToolCall(ToolUsePart call)
        {
            // A null input is recorded as an empty JSON object string, and the timestamp is taken
            // in UTC at conversion time.
            JsonNode input = call.Input ?? new JsonObject();
            return new PendingToolCall(call.Id, call.Name, input.ToJsonString(), ResolveCallSideEffect(call), DateTimeOffset.UtcNow, null);
        }

        internal bool AllowsSearchedTool(ToolDescriptor tool)
        {
            return !toolsWithheld;
        }
    }
}
