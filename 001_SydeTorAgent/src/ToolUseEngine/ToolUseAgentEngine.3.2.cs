/*
 * Sets up the state for one tool-using LLM turn of an agent session and then hands the run to
 * RunLlmOutcomeAsync. It settles the route pins by combining the profile's preferred provider and
 * model, any adaptive-reasoning route, an effort-raised route and fallback markers. It builds two
 * tool maps: every discoverable non-skill tool, and the subset that may be offered now. It copies
 * the transcript into the lists kept for the provider and for native continuation. The local
 * functions capture these variables and mutate them. Changes to pins, tools and transcripts
 * therefore show up in later router options and requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private async Task<LlmOutcome> TryRunLlmOutcomeAsync(
        AgentSession session,
        ChatMessage userMessage,
        string routingUserRequest,
        RouteSwitchReceipt? manualTarget,
        LocalInferenceRoute? activeLocalRoute,
        AgentProcedureRuntime? procedure,
        int? requestMaxOutputTokens,
        CancellationToken ct)
    {
        // Adaptive reasoning stays null unless the profile enables it, a coordinator exists and
        // the session carries a context; every adaptive block below is then skipped.
        var enableAdaptiveReasoning = ShouldEnableAdaptiveReasoning(session.Profile);
        var adaptive = enableAdaptiveReasoning && _adaptiveCoordinator is not null &&
                       session.AdaptiveReasoning is { } adaptiveContext
            ? adaptiveContext : null;
        // FirstOrDefault(-1) yields -1 for an empty index list, and the pattern maps that, or any
        // negative value, to 0; for example, indices [5, 9] give 5.
        var currentTurnProviderStart = session.TranscriptProviderIndices.FirstOrDefault(-1) is >= 0 and var firstProvider
            ? firstProvider
            : 0;
        var userTranscriptIndex = NativeCompatibilityContinuity.Find(
            session.Transcript, session.TranscriptNativeCompatibility,
            provider => provider.Role == ChatRole.User && provider.Parts.OfType<TextPart>().Any());
        // A found user message is mapped to its provider index; when none is found the start is
        // the transcript end, so currentTurnMessageCount starts at zero.
        var currentTurnSessionStart = userTranscriptIndex < session.Transcript.Count
            ? session.TranscriptProviderIndices[userTranscriptIndex] : session.Transcript.Count;
        // The provider transcript starts as a copy; appendTurnMessage keeps it in step with the
        // session transcript.
        var providerTranscript = session.Transcript.ToList();
        var nativePreviousResponseId = session.LlmContinuity?.PreviousResponseId;
        var nativeContinuationPrefix = session.LlmContinuity?.ProviderTranscriptMessages ?? 0;
        // With a previous response id, only messages past the prefix the provider already holds
        // are resent; for example, a prefix of 10 and 13 messages leaves 3, and a prefix larger
        // than the count leaves none.
        var nativeContinuationInput = nativePreviousResponseId is null
            ? null
            : providerTranscript.Skip(nativeContinuationPrefix).ToList();
        // Unset at first; shouldCompactWorkingContext refuses compaction while the transcript
        // digest still equals this value.
        string? lastCompactionInputDigest = null;
        var computerBinding = _dispatcher.BindComputerTool(session.Profile, _computer, _logger);
        var contextRequest = ToolManifest.CreateContextRequest(session.Profile);
        var steeringSession = _steering.Create(session.ConversationId, session.Profile.Id);
        var maxOutputTokens = ResolveTurnMaxOutputTokens(session.Profile, requestMaxOutputTokens);
        var cumulativeReportedTokens = session.CumulativeTokens;
        var nativeComputerDetached = _computer is not null &&
                                     ToolUseAgentEngine.IsComputerUseRequiredForTurn(session.Profile, _computer);
        // This must be set before the tool maps are built, because canActivateTool reads
        // toolsWithheld; when it is true, no tool is activated and toolDefs starts empty.
        var localVisionWithholdsTools = nativeComputerDetached &&
            ToolUseAgentEngine.UsesGsearLocalVision(_computer);
        var toolsWithheld = localVisionWithholdsTools;
        string? requiredFirstToolId = null;
        // Skill tools are excluded, and keys are case-insensitive, so two tool ids that differ
        // only in case make ToDictionary throw.
        var discoverableToolsById = _dispatchTools.ResolveBaseTools()
            .Where(tool => tool.SkillName is null)
            .ToDictionary(tool => tool.ToolId, StringComparer.OrdinalIgnoreCase);
        var toolsById = discoverableToolsById.Values
            .Where(canActivateTool)
            .ToDictionary(tool => tool.ToolId, StringComparer.OrdinalIgnoreCase);
        var toolDefs = toolsById.Values
            .Select(ToolUseAgentEngine.ToChatToolDefinition)
            .ToList();
        // Both maps are keyed by tool call id and filled by startToolCall; the concurrent types
        // permit writes from parallel callers.
        var dispatchPlans = new ConcurrentDictionary<string, ToolDispatchPlan>();
        var dispatchDescriptors = new ConcurrentDictionary<string, ToolDescriptor>();
        var pinnedProvider = session.Profile.PreferredProvider;
        var pinnedModel = session.Profile.PreferredModel;
        var pinnedProvenance = session.Profile.PinnedProvenance;
        // The marker check uses reference equality, so only those exact shared request instances
        // count, never an equal copy, and only when route fallback is disabled.
        var allowAnyProviderFallback = session.DisableRouteFallback &&
            (ReferenceEquals(session.ModelRequest, LlmModelRequests.KeywordTriggerRebalanceMarker) ||
             ReferenceEquals(session.ModelRequest, LlmModelRequests.ImageResultAutomaticCapabilityRoute));
        // Route precedence here is the adaptive state's current route, then the pinned provider
        // and model pair, and otherwise no route.
        var adaptiveRoute = adaptive?.State.CurrentRoute ?? (pinnedProvider is not null && pinnedModel is not null
            ? new AdaptiveRouteState(pinnedProvider, pinnedModel)
            : null);
        // An adaptive minimum request only adds a capability floor; without a route, it builds one
        // from the profile preferences that carries the score.
        if (enableAdaptiveReasoning && session.ModelRequest is AdaptiveLlmModelRequest adaptiveMinimum)
            adaptiveRoute = adaptiveRoute == null
                ? new AdaptiveRouteState(pinnedProvider ?? session.Profile.PreferredProvider, pinnedModel ?? session.Profile.PreferredModel, MinimumCapabilityScore: adaptiveMinimum.AdaptiveMinimumCapabilityScore)
                : adaptiveRoute with { MinimumCapabilityScore = adaptiveMinimum.AdaptiveMinimumCapabilityScore };
        // Catch-up may have been trapped during route admission before the agent exists; its
        // effort-escalated route is then the authoritative monotonic floor for this turn.
        if (session.DynamicModelRouting &&
            adaptive?.State.CurrentRoute is { Effort: not null } raisedRoute)
        {
            pinnedProvider = raisedRoute.Provider;
            pinnedModel = raisedRoute.Model;
            pinnedProvenance = LlmOverrideProvenance.ReenvelopeApplication;
        }

        // Once adaptive, the route is derived again from state or the possibly raised pins, and
        // the earlier floor is carried over; for example, a floor of 0.7 with no state route and
        // no pins keeps minimumRoute itself.
        if (adaptive is not null)
        {
            var minimumRoute = adaptiveRoute;
            adaptiveRoute = adaptive.State.CurrentRoute ?? (pinnedProvider != null && pinnedModel != null
                ? new AdaptiveRouteState(pinnedProvider, pinnedModel) : null);
            if (minimumRoute?.MinimumCapabilityScore is { } minimumScore)
                adaptiveRoute = adaptiveRoute is null ? minimumRoute : adaptiveRoute with { MinimumCapabilityScore = minimumScore };
            adaptive.EffectiveEffort = adaptiveRoute?.Effort;
            // When the transcript holds a configuration update part, the route's recorded original
            // effort is kept, falling back to its current effort; otherwise the current effort is
            // the original.
            adaptive.OriginalRequestEffort = providerTranscript.SelectMany(message => message.Parts).Any(part => part is ResponsesConfigurationUpdatePart)
                ? adaptiveRoute?.OriginalRequestEffort ?? adaptiveRoute?.Effort
                : adaptiveRoute?.Effort;
            // When the marker permits any-provider fallback, a restored adaptive route is pinned
            // again as a re-enveloped application.
            if (allowAnyProviderFallback && adaptive.State.CurrentRoute is { } restoredRoute)
            {
                pinnedProvider = restoredRoute.Provider;
                pinnedModel = restoredRoute.Model;
                pinnedProvenance = LlmOverrideProvenance.ReenvelopeApplication;
            }
        }
        // Observations, physical usage references and the message limit read by
        // buildTransientRequest live here for the whole turn.
        var adaptiveQueue = new Queue<AdaptiveReasoningObservation>();
        var adaptiveWorking = session.WorkingContext;
        var physicalUsage = new ConcurrentQueue<AdaptiveUsageReference>();
        var initialRouteProvenance = pinnedProvenance;
        var adaptiveTranscriptMessageLimit = _maxTranscriptMessagesForRequest;

        // Both values come from the same instruction, so synthesis wrapping depends only on that
        // instruction being non-blank.
        var hasRequiredEvidenceForSynthesis = !string.IsNullOrWhiteSpace(session.RequiredEvidenceInstruction);
        var requiredEvidenceResultForSynthesis = session.RequiredEvidenceInstruction;
        // The local functions declared after this return capture the variables above and can still
        // change them while the outcome runs.
        return await RunLlmOutcomeAsync(ct);

        ToolScheduleIdentity currentScheduleIdentity() => ToolScheduleIdentity.For(session);

        DurableToolScheduler createTurnScheduler() => _schedulerFactory.Create(session);

        int currentTurnMessageCount() => session.Transcript.Count - currentTurnSessionStart;

        // Without a working context or checkpoint store, the window is clamped to the current
        // turn's message count; otherwise it is 0.
        int transcriptWindowFor(int limit) =>
            session.WorkingContext is null || _contextCheckpoints is null
                ? ClampWindowToCurrentTurn(limit, currentTurnMessageCount())
                : 0;

        // Returns null when no manual switch is requested, or when admission is clean and its
        // proof matches the active local route. Otherwise it tries to move the switch from
        // Applying to Held. On success it reports a boundary event carrying the held target; when
        // that status change fails it reports only a held continuation.
        async Task<AgentChatEvent?> admitManualRouteAsync(CancellationToken token)
        {
            if (manualTarget is not { } target || session.RouteSwitch is not { } manual)
            {
                return null;
            }
            token.ThrowIfCancellationRequested();
            var admission = await manual.AdmitAsync(target, token).ConfigureAwait(false);
            if (admission.Hold is null && !admission.WaitForLaneBoundary && admission.Proof == activeLocalRoute)
            {
                return null;
            }
            var reason = admission.Hold ?? "The selected route's destination changed before dispatch.";
            if (await manual.Control.ChangeAsync(target.RequestId, RouteSwitchStatus.Applying, RouteSwitchStatus.Held, reason).ConfigureAwait(false))
            {
                return new RouteSwitchBoundaryEvent(target with { Status = RouteSwitchStatus.Held, Reason = reason });
            }
            return new RouteContinuationHeldEvent(reason);
        }

        // Appends to all three lists together; nativeContinuationInput is non-null exactly when
        // nativePreviousResponseId is, as both are set once above and never reassigned.
        void appendTurnMessage(ChatMessage message)
        {
            session.Transcript.Add(message);
            providerTranscript.Add(message);
            if (nativePreviousResponseId is not null)
            {
                nativeContinuationInput!.Add(message);
            }
        }

        // Publishes the whole provider transcript as a checkpoint under the given mode. When
        // source proof is incomplete it only persists a durable boundary and reports the
        // checkpoint as not published. Authority is refreshed before publishing.
        async Task<WorkingContextContinuationEvent?> publishContinuationCheckpointAsync(string mode)
        {
            if (_contextCheckpoints is null || session.WorkingContext is not { } state)
            {
                return null;
            }
            if (!state.SourceProofComplete)
            {
                if (state.PersistDurableBoundaryAsync is { } persistBoundary)
                {
                    await persistBoundary(ct).ConfigureAwait(false);
                }
                return new WorkingContextContinuationEvent(state.Generation, "checkpoint-not-published", "Restart source proof is incomplete.");
            }
            if (state.RefreshAuthorityAsync is not null)
            {
                state.Authority = await state.RefreshAuthorityAsync(ct).ConfigureAwait(false);
            }
            // The snapshot and character count are computed from providerTranscript as it stands,
            // so later appends are not part of this checkpoint.
            var snapshot = SemanticWorkingContextCompactor.BuildDeterministicSnapshot(providerTranscript, null);
            var characters = ToolUseAgentEngine.CountTranscriptCharacters(providerTranscript);
            var published = await _contextCheckpoints.PublishAsync(
                state,
                new WorkingContextCompactionResult(providerTranscript.ToArray(), snapshot, characters, characters, 0, true),
                session.Transcript.ToArray(),
                ct,
                false).ConfigureAwait(false);
            return new WorkingContextContinuationEvent(
                state.Generation,
                published ? mode : "checkpoint-not-published",
                published ? null : "State changed or source proof requires reconstruction.");
        }

        // Estimates input tokens at about four characters each, rounded up. For example, a
        // 1000-character system prompt with a 201-character request gives (1000 + 201 + 3) / 4 =
        // 301. The sum is taken in long and capped at int.MaxValue. The result is merged into the
        // session's routing demand.
        LlmTaskDemand buildTaskDemand(bool toolsOffered)
        {
            var routingDemand = session.RoutingDemand;
            var demand = new LlmTaskDemand
            {
                IrreducibleInputTokens = (int)Math.Min(
                    int.MaxValue,
                    ((long)(session.Profile.SystemPrompt?.Length ?? 0) +
                     (session.WorkingContext?.EphemeralTurnContextBlock?.Length ?? 0) +
                     routingUserRequest.Length + 3L) / 4L),
                ExpectedToolResultTokens = toolsOffered ? ExpectedToolRoundTokens : null
            };
            return LlmTaskDemand.Merge(routingDemand, demand);
        }

        // Compaction needs a changed digest, a compactor and a safe boundary after the probe
        // point; for example, 20 messages with the turn starting at 3 probe from max(3, 16) = 16.
        bool shouldCompactWorkingContext() =>
            WorkingContextCodec.Digest(providerTranscript) != lastCompactionInputDigest &&
            _workingContextCompactor is not null &&
            WorkingContextCodec.SafeBoundary(providerTranscript, Math.Max(currentTurnProviderStart, providerTranscript.Count - 4)) > 0;

        // A withheld turn blocks every tool. Otherwise a tool is allowed without repair authority,
        // for an authorized user request, or when its side effect is resolved per call; all other
        // tools need the repair policy to allow their declared side effect.
        bool canActivateTool(ToolDescriptor tool)
        {
            if (toolsWithheld)
            {
                return false;
            }
            var repairAuthority = session.RepairAuthority;
            return repairAuthority is null ||
                   session.UserRequestAuthorized ||
                   tool.ResolveSideEffect is not null ||
                   RepairAuthorityPolicy.Evaluate(repairAuthority, tool, tool.SideEffect, false, null).Allowed;
        }

        bool toolsNotWithheld(ToolDescriptor _) => !toolsWithheld;

        bool isRequiredFirstTool(ToolDescriptor tool) =>
            tool.ToolId.Equals(requiredFirstToolId, StringComparison.OrdinalIgnoreCase);

        // Looks the tool up among active tools first and then discoverable ones, and captures its
        // dispatch plan. The plan and descriptor are stored only under a non-blank call id. The
        // cast requires Input to be a JSON object, and the deep clone keeps later edits to the
        // call out of the event.
        ToolCallStartedEvent startToolCall(ToolUsePart call)
        {
            var descriptor = ToolUseAgentEngine.FindTool(toolsById, call.Name) ??
                             ToolUseAgentEngine.FindTool(discoverableToolsById, call.Name);
            var plan = ToolDispatchPolicy.Capture(
                call.Name, call.Input, descriptor, ToolUseAgentEngine.SerializerOptions, session.RequireDeclaredToolArguments);
            if (!string.IsNullOrWhiteSpace(call.Id))
            {
                dispatchPlans[call.Id] = plan;
            }
            if (!string.IsNullOrWhiteSpace(call.Id) && descriptor is not null)
            {
                dispatchDescriptors[call.Id] = descriptor;
            }
            return new ToolCallStartedEvent(call.Id, plan.CanonicalName ?? call.Name, (JsonObject)((JsonNode)call.Input!).DeepClone())
            {
                DispatchPlan = plan
            };
        }

        // Fails if the tool is already active, is not discoverable or is not permitted; success
        // adds it to both the map and toolDefs, so the next router options require tool use.
        bool tryActivateTool(string toolId)
        {
            if (toolsById.ContainsKey(toolId) ||
                !discoverableToolsById.TryGetValue(toolId, out var tool) ||
                !canActivateTool(tool))
            {
                return false;
            }
            toolsById.Add(tool.ToolId, tool);
            toolDefs.Add(ToolUseAgentEngine.ToChatToolDefinition(tool));
            _logger.LogInformation(
                "Activated profile-authorized tool {Tool} dynamically for conversation {Conversation}.",
                tool.ToolId, session.ConversationId);
            return true;
        }

        // Unclassified external tools are treated like communication tools here.
        bool isCommunicationTool(string id) =>
            discoverableToolsById.TryGetValue(id, out var tool) &&
            tool.DataAccess is ToolDataAccessClass.Communication or ToolDataAccessClass.UnclassifiedExternal;

        // Reads the pins and tool list at each call, so changes from unpinAfterFallback,
        // loadAdaptiveStateAsync or tool activation apply to the next routing request.
        LlmRouterOptions buildRouterOptions() => new()
        {
            ModelRequest = session.ModelRequest?.Snapshot(),
            OverrideProvider = pinnedProvider,
            OverrideModel = pinnedModel,
            OverrideProvenance = pinnedProvenance,
            SessionId = session.ConversationId,
            TurnId = session.TurnId,
            RequestCancellationToken = ct,
            RequiresToolUse = toolDefs.Count > 0,
            RequiresVision = ToolUseAgentEngine.TranscriptContainsImage(providerTranscript),
            RoutingUserText = routingUserRequest,
            Interactivity = session.Interactivity,
            TaskDemand = buildTaskDemand(toolDefs.Count > 0),
            DisableFallback = session.DisableRouteFallback,
            MinimumCapabilityScore = adaptiveRoute?.MinimumCapabilityScore
        };

        // Cancellation of the turn token propagates. Any other failure, including cancellation
        // from another token, turns adaptation off for the rest of the turn by clearing the state,
        // the pending work and the queued observations, and the request goes on.
        async Task runAdaptiveAsync(Func<Task> work)
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Adaptive reasoning state unavailable; continuing the admitted request without further adaptation.");
                if (adaptive is not null)
                {
                    adaptive.State = null;
                    adaptive.Pending = null;
                }
                adaptiveQueue.Clear();
            }
        }

        // A changed authority digest reloads adaptive state and drops pending and queued
        // observations; an unchanged digest only stamps the refreshed authority onto the existing
        // state.
        async Task refreshAdaptiveAuthorityAsync()
        {
            if (adaptive?.State is null || session.WorkingContext is not { } working)
            {
                return;
            }
            if (working.RefreshAuthorityAsync is { } refreshAuthority)
            {
                working.Authority = await refreshAuthority(ct).ConfigureAwait(false);
            }
            var authority = new AdaptiveWorkAuthority(working.Authority.Digest, working.Authority.MissionStateVersion, "agent-chat");
            if (adaptive.State.Authority.Digest != authority.Digest && _adaptiveCoordinator is not null)
            {
                adaptive.State = await _adaptiveCoordinator.LoadAsync(adaptive.State.Identity, authority, ct).ConfigureAwait(false);
                adaptive.Pending = null;
                adaptiveQueue.Clear();
            }
            else
            {
                adaptive.State = adaptive.State with { Authority = authority };
            }
        }

        // Assumes adaptive, the coordinator and the working context are all non-null. After
        // loading it derives the route, efforts and fallback pins again in the same way as the
        // setup code above, then queues the state's initial observations.
        async Task loadAdaptiveStateAsync()
        {
            adaptive!.State = await _adaptiveCoordinator!.LoadAsync(
                new AdaptiveWorkIdentity(adaptiveWorking!.Identity.ProfileId, session.ConversationId, adaptiveWorking.Identity.MissionId),
                new AdaptiveWorkAuthority(adaptiveWorking.Authority.Digest, adaptiveWorking.Authority.MissionStateVersion, "agent-chat"),
                ct).ConfigureAwait(false);
            adaptiveRoute = adaptive.State.CurrentRoute ?? (pinnedProvider != null && pinnedModel != null
                ? new AdaptiveRouteState(pinnedProvider, pinnedModel, null) : null);
            adaptive.EffectiveEffort = adaptiveRoute?.Effort;
            adaptive.OriginalRequestEffort = providerTranscript.SelectMany(message => message.Parts).Any(part => part is ResponsesConfigurationUpdatePart)
                ? adaptiveRoute?.OriginalRequestEffort ?? adaptiveRoute?.Effort
                : adaptiveRoute?.Effort;
            if (allowAnyProviderFallback && adaptive.State.CurrentRoute is { } restoredRoute)
            {
                pinnedProvider = restoredRoute.Provider;
                pinnedModel = restoredRoute.Model;
                pinnedProvenance = LlmOverrideProvenance.ReenvelopeApplication;
            }
            foreach (var observation in adaptive.InitialObservations)
            {
                adaptiveQueue.Enqueue(observation);
            }
        }

        // Rejects a succeeded decision unless the state holds a record for the same decision whose
        // outcome is not Succeeded.
        bool shouldRejectRouteEvidence(AdaptiveDecisionRecord decision) =>
            decision.Outcome == AdaptiveDecisionOutcome.Succeeded &&
            !adaptive.State.Decisions.Any(terminal =>
                terminal.Decision == decision.Decision &&
                terminal.Outcome != AdaptiveDecisionOutcome.Succeeded);

        // Applies only under the any-provider fallback marker; it clears both pins and returns
        // routing to automatic provenance.
        void unpinAfterFallback() { if (allowAnyProviderFallback) { pinnedProvider = null; pinnedModel = null; pinnedProvenance = LlmOverrideProvenance.Automatic; } }

        // Withholding is one-way. Once any delivered message is flagged, the procedure is
        // abandoned and all three tool collections are cleared, so tryActivateTool cannot add
        // tools back afterwards.
        void withholdToolsForDelivery(GoalDelivery delivery)
        {
            if (toolsWithheld ||
                !delivery.Messages.Any(message => UserToolUseRestriction.WithholdsAuthenticatedOriginal(message.Text, true)))
            {
                return;
            }
            toolsWithheld = true;
            procedure?.Abandon();
            toolsById.Clear();
            discoverableToolsById.Clear();
            toolDefs.Clear();
        }

        // Searches from the end for this turn's user message by reference. Failing that, it counts
        // back by the current turn's length. For example, 8 messages, a transcript of 12 and a
        // start of 9 give index 5, which is used only if it holds a user message.
        int userMessageProviderStart(IReadOnlyList<ChatMessage> messages)
        {
            for (var index = messages.Count - 1; index >= 0; index--)
            {
                if (ReferenceEquals(messages[index], userMessage)) return index;
            }
            var legacy = messages.Count - (session.Transcript.Count - currentTurnSessionStart);
            return legacy >= 0 && legacy < messages.Count && messages[legacy].Role == ChatRole.User
                ? legacy
                : -1;
        }

        // Trims to the adaptive window, adds turn freshness around the located user message, and
        // wraps the result for evidence synthesis only when the instruction is non-blank.
        IReadOnlyList<ChatMessage> buildTransientRequest()
        {
            var transient = TrimTranscript(providerTranscript, transcriptWindowFor(adaptiveTranscriptMessageLimit));
            var request = ToolUseAgentEngine.BuildRequestMessagesWithTurnFreshness(
                transient, session.WorkingContext, userMessageProviderStart(transient));
            if (!hasRequiredEvidenceForSynthesis || string.IsNullOrWhiteSpace(requiredEvidenceResultForSynthesis))
            {
                return request;
            }
            return ToolUseAgentEngine.BuildRequiredEvidenceSynthesisMessages(userMessage, requiredEvidenceResultForSynthesis, request);
        }

        // Prefers a durable usage id, then a non-empty physical call GUID in 32-digit "N" form;
        // with neither, nothing is recorded. Token counts become null when measurement is
        // incomplete and the count is not positive, and cost is kept only for complete
        // measurements.
        Task recordPhysicalUsage(LlmUsageCompletion usage)
        {
            var reference = usage.WasDurablyRecorded && usage.UsageId is > 0
                ? "usage:" + usage.UsageId
                : usage.PhysicalCallId is { } physicalCallId && physicalCallId != Guid.Empty
                    ? "physical:" + physicalCallId.ToString("N")
                    : null;
            if (reference is not null)
            {
                physicalUsage.Enqueue(new AdaptiveUsageReference(
                    reference,
                    usage.Provider,
                    usage.Model,
                    !usage.MeasurementComplete && usage.InputTokens <= 0 ? null : (long?)usage.InputTokens,
                    !usage.MeasurementComplete && usage.OutputTokens <= 0 ? null : (long?)usage.OutputTokens,
                    usage.MeasurementComplete ? usage.EstimatedCost : (decimal?)null,
                    usage.ResponseTimeMs,
                    usage.WasSuccessful));
            }
            return Task.CompletedTask;
        }

        // Unknown tools give null and static tools give their declared side effect. Per-call
        // resolution uses the deserialized input, falling back to the declared effect when
        // deserialization or argument errors occur.
        ToolSideEffect? resolveCallSideEffect(ToolUsePart call)
        {
            var tool = ToolUseAgentEngine.FindTool(toolsById, call.Name) ??
                       ToolUseAgentEngine.FindTool(discoverableToolsById, call.Name);
            if (tool is null)
            {
                return null;
            }
            if (tool.ResolveSideEffect is null)
            {
                return tool.SideEffect;
            }
            try
            {
                return tool.EffectiveSideEffect(ToolUseAgentEngine.DeserializeInput(call.Input, tool.InputType));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                return tool.SideEffect;
            }
        }

        // A null input is serialized as an empty JSON object, and the call is stamped with the
        // current UTC time.
        PendingToolCall toPendingToolCall(ToolUsePart call) =>
            new(call.Id,
                call.Name,
                ((JsonNode?)call.Input ?? new JsonObject()).ToJsonString(),
                resolveCallSideEffect(call),
                DateTimeOffset.UtcNow,
                null);
    }
}
