/*
 * Drains queued usage and adaptive observations into the adaptive coordinator's state. It then
 * tries to apply the latest still-pending route decision at a response boundary. It readmits the
 * proposed provider and model through model selection, confirms that authority and route have not
 * moved, and detaches any steering transport. It then either inserts a configuration-update
 * message into the provider transcript or rebuilds the transcript from checkpoints. Most failed
 * checks refuse the proposal through the coordinator. A second method works out the pinned route's
 * context window from catalog facts and the router, and caches the reading for a limited time.
 */
namespace SydeTor.Agent.ToolUseEngine;
public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class ht
    {
        /// <summary>
        /// Returns one event for each newly emitted decision whose action is not NoChange. The
        /// state is reassigned after every coordinator call, so each call builds on the state
        /// returned by the one before.
        /// </summary>
        async Task<IReadOnlyList<AdaptiveReasoningChangedEvent>> ApplyAdaptiveDecisionAsync()
        {
            var events = new List<AdaptiveReasoningChangedEvent>();
            // Without a coordinator or adaptive state there is nothing to feed or apply, so an
            // empty list is returned.
            if (hrm.hri._adaptiveCoordinator is null || adaptive?.State is null) return events;
            await hsh().ConfigureAwait(false);
            // Usage is recorded before any observation is processed, so the decisions made below
            // see all usage queued so far.
            while (physicalUsage.TryDequeue(out var usage))
            {
                var context = adaptive;
                context.State = await hrm.hri._adaptiveCoordinator.RecordUsageAsync(
                    context.State, usage, hrm.ct).ConfigureAwait(false);
            }
            while (adaptiveQueue.TryDequeue(out var pending))
            {
                // When personal evidence is required, observations with unknown or
                // legacy-resumption evidence are reclassified from the session's working context.
                // Proof counts as complete only when the flag is set and no unproven source call
                // IDs remain.
                if (adaptive!.RequiresPersonalEvidence &&
                    pending.Evidence is AdaptiveEvidence.Unknown or AdaptiveEvidence.LegacyResumption)
                    pending = pending with
                    {
                        Evidence = AdaptiveContextEvidence.Classify(
                            true, hrm.session.WorkingContext.SourcePacks,
                            hrm.session.WorkingContext.SourceProofComplete &&
                            hrm.session.WorkingContext.UnprovenSourceCallIds.Count == 0)
                    };
                // Counting decisions first lets the code detect whether this observation appended
                // one. If the count did not grow, no event is produced.
                int previousDecisionCount = adaptive.State.Decisions.Count;
                var context = adaptive;
                context.State = await hrm.hri._adaptiveCoordinator.ObserveAsync(
                    context.State, pending, adaptiveRoute,
                    hsf(), authoritativeUserRequest,
                    adaptive.BudgetReference, hrm.ct).ConfigureAwait(false);
                if (adaptive.State.Decisions.Count <= previousDecisionCount) continue;
                // Only the last decision is treated as the one this observation emitted.
                var emitted = adaptive.State.Decisions[^1];
                // NoChange decisions stay in the state but raise no event. The event reason
                // prefers the outcome reason over the decision's own reason.
                if (emitted.Decision.Action != AdaptiveAction.NoChange)
                    events.Add(new AdaptiveReasoningChangedEvent(
                        emitted.Id, emitted.Decision.Action.ToString(),
                        emitted.Outcome.ToString(),
                        emitted.OutcomeReason ?? emitted.Decision.Reason,
                        emitted.Before?.Provider, emitted.Before?.Model,
                        emitted.After?.Provider, emitted.After?.Model,
                        emitted.After?.Effort));
            }
            // Picks the last Pending record whose decision has no non-pending record anywhere in
            // the list. With A Pending, A Applied and B Pending, B is chosen.
            var record = adaptive.State.Decisions.LastOrDefault(
                d => d.Outcome == AdaptiveDecisionOutcome.Pending &&
                     !adaptive.State.Decisions.Any(t => t.Decision == d.Decision &&
                                                        t.Outcome != AdaptiveDecisionOutcome.Pending));
            var selected = record?.After;
            if (selected is null) return events;
            // A record already stored as adaptive.Pending was applied by an earlier call, so it is
            // not applied again.
            if (adaptive.Pending?.Id == record!.Id) return events;
            // With route fallback disabled, a proposal that names a different provider (compared
            // case-insensitively) or model (compared case-sensitively) from the pinned one is
            // refused.
            if (hrm.session.DisableRouteFallback &&
                (!string.Equals(selected.Provider, pinnedProvider, StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(selected.Model, pinnedModel, StringComparison.Ordinal)))
            {
                var context = adaptive;
                context.State = await hrm.hri._adaptiveCoordinator.RefuseProposalAsync(
                    context.State, record!, "host-route-fallback-disabled", "response-boundary",
                    hrm.ct).ConfigureAwait(false);
                return events;
            }
            var admission = hsf();
            admission.OverrideProvider = selected.Provider;
            admission.OverrideModel = selected.Model;
            admission.OverrideProvenance = allowAnyProviderFallback
                ? LlmOverrideProvenance.OrdinaryRouteCapability : initialRouteProvenance;
            // The floor is the larger of the selection's minimum and, only for
            // RaiseMinimumCapability, the selection's own capability score. With minimum 40 and
            // score 70 this gives 70 under that action and 40 under any other.
            admission.MinimumCapabilityScore = Math.Max(
                selected.MinimumCapabilityScore ?? 0,
                record!.Decision.Action == AdaptiveAction.RaiseMinimumCapability
                    ? selected.CapabilityScore ?? 0 : 0);
            admission.BlockWeakerPolicyFallback = true;
            LlmModelSelection newSelection;
            try
            {
                newSelection = await hrm.hri.WithModelTurnContextAsync(hrm.session,
                    () => hrm.hri.SelectModelAsync(admission)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (hrm.ct.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                var context = adaptive;
                context.State = await hrm.hri._adaptiveCoordinator.RefuseProposalAsync(
                    context.State, record!, "canonical-readmission-unavailable", "response-boundary",
                    hrm.ct).ConfigureAwait(false);
                return events;
            }
            // Refuses the proposal if the authority digest changed since the decision was
            // recorded, or if selection returned a different provider or model. It also refuses a
            // user-pinned result unless any-provider fallback is allowed and the adaptive route
            // already matches the proposal.
            if (!string.Equals(record!.AuthorityDigest,
                    adaptive.State.Authority.Digest, StringComparison.Ordinal) ||
                !string.Equals(newSelection.Provider, selected.Provider, StringComparison.Ordinal) ||
                !string.Equals(newSelection.Model, selected.Model, StringComparison.Ordinal) ||
                (newSelection.IsUserPinned &&
                 (!allowAnyProviderFallback ||
                  !string.Equals(adaptiveRoute?.Provider, selected.Provider, StringComparison.Ordinal) ||
                  !string.Equals(adaptiveRoute?.Model, selected.Model, StringComparison.Ordinal))))
            {
                var context = adaptive;
                context.State = await hrm.hri._adaptiveCoordinator.RefuseProposalAsync(
                    context.State, record!, "authority-or-route-changed", "response-boundary",
                    hrm.ct).ConfigureAwait(false);
                return events;
            }
            // An attached transport must support chat-boundary detaching and must detach
            // successfully. Otherwise the method returns without refusing, and the record stays
            // Pending for a later call.
            if (steeringSession?.Transport is { } currentTransport &&
                (currentTransport is not IChatContextBoundaryTransport chatBoundaryTransport ||
                 !await chatBoundaryTransport.TryDetachAsync(hrm.ct).ConfigureAwait(false)))
                return events;
            if (steeringSession is not null) steeringSession.Transport = null;
            var sameResponsesRoute = adaptiveRoute?.Provider == selected.Provider &&
                                     adaptiveRoute?.Model == selected.Model;
            var lastBinding = providerTranscript.SelectMany(m => m.Parts).OfType<Abstractions.LlmRouting.ResponsesOutputPart>().LastOrDefault()?.Binding;
            int transcriptTail = providerTranscript.Count - 1;
            // The in-place path needs all of the following: the same route, both efforts known,
            // and a last Responses binding under the current authority digest. It also needs the
            // capability check to pass, a final assistant message, no compaction part anywhere,
            // and no configuration update directly before that message.
            if (sameResponsesRoute && adaptive.OriginalRequestEffort is not null && selected.Effort is not null && lastBinding is not null && lastBinding.AuthorityDigest == adaptive.State.Authority.Digest &&
                ResponsesConfigurationUpdateCapability.Evaluate(selected.Provider, selected.Model, selected.Effort, "responses-http", false, false, false, false, false).Supported &&
                transcriptTail >= 0 && providerTranscript[transcriptTail].Role == ChatRole.Assistant && !providerTranscript.SelectMany(m => m.Parts).Any(p => p is Abstractions.LlmRouting.ResponsesCompactionPart) &&
                (transcriptTail == 0 || transcriptTail > 0 && !providerTranscript[transcriptTail - 1].Parts.Any(p => p is Abstractions.LlmRouting.ResponsesConfigurationUpdatePart)))
            {
                // Inserting at the tail index places the update just before the final assistant
                // message. For example, a transcript of 3 messages gets the update at index 2.
                providerTranscript.Insert(transcriptTail, new Abstractions.LlmRouting.ChatMessage(ChatRole.System,
                    new dj<Abstractions.LlmRouting.ChatContentPart>(new Abstractions.LlmRouting.ResponsesConfigurationUpdatePart(
                        selected.Effort, lastBinding))));
                adaptive.OriginalRequestEffort ??= adaptiveRoute?.Effort;
                adaptiveBoundary = "responses-configuration-update";
            }
            else
            {
                // Otherwise the transcript is rebuilt from checkpoints using the working context.
                // A missing checkpoint service or working context yields null, and the proposal is
                // refused.
                var transcript = hrm.hri._contextCheckpoints is not null &&
                                 hrm.session.WorkingContext is { } sourceState
                    ? await hrm.hri._contextCheckpoints.ReconstructProviderAsync(
                        sourceState, providerTranscript, hrm.ct).ConfigureAwait(false)
                    : null;
                if (transcript is null)
                {
                    var context = adaptive;
                    context.State = await hrm.hri._adaptiveCoordinator.RefuseProposalAsync(
                        context.State, record!, "current-source-reconstruction-unavailable",
                        "response-boundary", hrm.ct).ConfigureAwait(false);
                    return events;
                }
                providerTranscript = transcript.ToList();
                adaptive.OriginalRequestEffort = selected.Effort;
                adaptiveBoundary = "reconstructed-response-boundary";
            }
            // Both paths reset the native continuation state and repin the route to the selection.
            // Storing the record as Pending is what lets the earlier check skip it on the next
            // call.
            nativePreviousResponseId = null;
            nativeContinuationInput.Clear();
            pinnedProvider = selected.Provider;
            pinnedModel = selected.Model;
            pinnedProvenance = allowAnyProviderFallback
                ? LlmOverrideProvenance.OrdinaryRouteCapability : initialRouteProvenance;
            adaptive.EffectiveEffort = selected.Effort;
            adaptive.Pending = record!;
            return events;
        }
        /// <summary>
        /// Returns null when no provider or model is pinned.
        /// </summary>
        async Task<int?> AdaptiveWorkloadContextWindowAsync(CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(pinnedProvider) ||
                string.IsNullOrWhiteSpace(pinnedModel))
                return null;
            // A cached reading is reused only for the same provider and model, and only while it
            // is younger than ContextWindowReadingLifetime.
            if (contextWindowReading is var (provider, model, tokens, sampledAt) &&
                provider == pinnedProvider && model == pinnedModel &&
                DateTime.UtcNow - sampledAt < ContextWindowReadingLifetime)
                return tokens;
            // Catalog facts supply a starting limit only when their maximum context is positive.
            int? limit = ProviderPackCatalog.TryGetModelFacts(
                pinnedProvider, pinnedModel, out var facts) &&
                facts?.MaxContextTokens is > 0 ? facts.MaxContextTokens : null;
            try
            {
                int? route = await hrm.hri._router.GetRouteContextWindowAsync(
                    pinnedProvider, pinnedModel, token).ConfigureAwait(false);
                // A positive router value narrows the limit. Catalog 200000 and route 128000 give
                // 128000, and with no catalog fact the route value stands alone.
                if (route is > 0)
                    limit = limit is null ? route.Value : Math.Min(limit.Value, route.Value);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception cause)
            {
                // Other router failures are logged at debug level, and the catalog limit, possibly
                // null, is kept.
                hrm.hri._logger.LogDebug(cause,
                    "Route context window for {Provider}/{Model} is unavailable; the preflight uses reviewed facts only.",
                    pinnedProvider, pinnedModel);
            }
            // Only a found limit is cached. A null result is not stored, so the next call queries
            // again.
            if (limit is { } tokenLimit)
                contextWindowReading = (pinnedProvider, pinnedModel, tokenLimit, DateTime.UtcNow);
            return limit;
        }
    }
}
