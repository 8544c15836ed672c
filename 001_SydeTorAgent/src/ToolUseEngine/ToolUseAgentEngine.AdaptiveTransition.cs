/*
 * At a response boundary, queued usage is folded into the adaptive state, each queued reasoning
 * observation is evaluated, and every non-Stay decision becomes a change event. The newest applied
 * decision that has not been contradicted is then re-admitted through the router with its provider
 * and model forced. If the router, the authority digest and the steering transport all agree,
 * either a configuration-update message is inserted before the last user turn or the transcript is
 * rebuilt from checkpoints. The pinned route and effort are then moved to the target; every other
 * failure refuses the proposal instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    private sealed partial class TurnState
    {
    /// <summary>
    /// Returns the events from decisions recorded during this call, even when the resulting
    /// transition is later refused or skipped.
    /// </summary>
    internal async Task<IReadOnlyList<AdaptiveReasoningChangedEvent>> TryApplyAdaptiveTransitionAsync()
    {
        List<AdaptiveReasoningChangedEvent> events = [];

        // Without a coordinator or state, both queues are left undrained and no events are
        // produced.
        if( run.engine._adaptiveCoordinator is null || adaptive?.State is null )
        {
            return events;
        }

        // Runs before the queues are drained, because observations below are judged against
        // adaptiveRoute.
        await RefreshAdaptiveAuthorityAsync().ConfigureAwait( false );

        // Each coordinator call returns the state the next call takes, so all usage is folded in
        // before any observation is evaluated.
        while( physicalUsage.TryDequeue( out AdaptiveUsageReference? usage ) )
        {
            adaptive.State = await run.engine._adaptiveCoordinator.RecordUsageAsync( adaptive.State, usage, run.ct ).ConfigureAwait( false );
        }

        while( adaptiveQueue.TryDequeue( out AdaptiveReasoningObservation? obs ) )
        {
            // Observations with Unknown or UnindexedCurrent evidence are reclassified from the
            // working context; proof counts as complete only when SourceProofComplete holds and no
            // unproven source call ids remain.
            if( adaptive.RequiresPersonalEvidence && obs.Evidence is AdaptiveEvidence.Unknown or AdaptiveEvidence.UnindexedCurrent )
            {
                obs = obs with { Evidence = AdaptiveContextEvidence.Classify( required: true, run.session.WorkingContext.SourcePacks, run.session.WorkingContext.SourceProofComplete && run.session.WorkingContext.UnprovenSourceCallIds.Count == 0 ) };
            }
            // A new decision is detected only by growth of the decision list, so an observation
            // that records nothing yields no event.
            int before = adaptive.State.Decisions.Count;
            adaptive.State = await run.engine._adaptiveCoordinator.ObserveAsync( adaptive.State, obs, adaptiveRoute, BuildRouterOptions(), authoritativeUserRequest, adaptive.BudgetReference, run.ct ).ConfigureAwait( false );

            if( adaptive.State.Decisions.Count <= before )
            {
                continue;
            }

            AdaptiveDecisionRecord record = adaptive.State.Decisions[ ^1 ];

            // Stay decisions are recorded but never reported.
            if( record.Decision.Action != AdaptiveAction.Stay )
            {
                events.Add( new AdaptiveReasoningChangedEvent(
                    record.Id,
                    record.Decision.Action.ToString(),
                    record.Outcome.ToString(),
                    record.OutcomeReason ?? record.Decision.Reason,
                    record.Before?.Provider,
                    record.Before?.Model,
                    record.After?.Provider,
                    record.After?.Model,
                    record.After?.Effort ) );
            }
        }

        // Takes the last Applied record, skipping any whose Decision also appears in a record with
        // another outcome, such as a later refusal.
        AdaptiveDecisionRecord? applied = adaptive.State.Decisions.LastOrDefault( d => d.Outcome == AdaptiveDecisionOutcome.Applied && !adaptive.State.Decisions.Any( t => t.Decision == d.Decision && t.Outcome != AdaptiveDecisionOutcome.Applied ) );
        AdaptiveRouteState? target = applied?.After;

        if( target is null )
        {
            return events;
        }

        // This decision was already applied at an earlier boundary, so nothing is redone.
        if( adaptive.Pending?.Id == applied!.Id )
        {
            return events;
        }

        // With fallback disabled, only the pinned route may pass: the provider is compared
        // ignoring case and the model exactly.
        if( run.session.DisableRouteFallback &&
            !(string.Equals( target.Provider, pinnedProvider, StringComparison.OrdinalIgnoreCase ) &&
              string.Equals( target.Model, pinnedModel, StringComparison.Ordinal )) )
        {
            adaptive.State = await run.engine._adaptiveCoordinator.RefuseProposalAsync( adaptive.State, applied, "host-route-fallback-disabled", "response-boundary", run.ct ).ConfigureAwait( false );
            return events;
        }

        // Host/explicit provider-specific routes still readmit through the same canonical
        // pipeline, but only to the exact same provider/model and no weaker or contradictory
        // host/request policy.
        LlmRouterOptions refreshed = BuildRouterOptions();
        refreshed.OverrideProvider = target.Provider;
        refreshed.OverrideModel = target.Model;
        refreshed.OverrideProvenance = allowAnyProviderFallback ? LlmOverrideProvenance.ProviderFallback : initialRouteProvenance;
        // Example: minimum 0.6 and capability 0.8 give 0.8 for UpgradeForCapability and 0.6 for
        // any other action; null scores count as 0.
        refreshed.MinimumCapabilityScore = Math.Max( target.MinimumCapabilityScore ?? 0m, applied.Decision.Action == AdaptiveAction.UpgradeForCapability ? (target.CapabilityScore ?? 0m) : 0m );
        refreshed.BlockWeakerPolicyFallback = true;

        int readmit = 0;

        LlmModelSelection selection = default!;
        try
        {
            // Any router failure other than cancellation of run.ct is turned into a refusal below.
            selection = await run.engine.WithModelTurnContextAsync( run.session, () => new ModelSelectionState { admission = refreshed, turn = this }.SelectModelAsync() ).ConfigureAwait( false );
        }
        catch( OperationCanceledException ) when( run.ct.IsCancellationRequested )
        {
            throw;
        }
        catch
        {
            readmit = 1;
        }

        if( readmit == 1 )
        {
            adaptive.State = await run.engine._adaptiveCoordinator.RefuseProposalAsync( adaptive.State, applied, "canonical-readmission-unavailable", "response-boundary", run.ct ).ConfigureAwait( false );
            return events;
        }

        // Refuses when the authority has changed since the decision, when the router picked
        // another provider or model, or when a user-pinned selection is used without any-provider
        // fallback or away from the live route.
        if( applied.AuthorityDigest != adaptive.State.Authority.Digest ||
            selection.Provider != target.Provider ||
            selection.Model != target.Model ||
            (selection.IsUserPinned && (!allowAnyProviderFallback || (adaptiveRoute?.Provider != target.Provider || adaptiveRoute?.Model != target.Model))) )
        {
            adaptive.State = await run.engine._adaptiveCoordinator.RefuseProposalAsync( adaptive.State, applied, "authority-or-route-changed", "response-boundary", run.ct ).ConfigureAwait( false );
            return events;
        }

        // Detach the steering transport before changing the parent boundary.
        // If that already-live sibling cannot detach, skip and keep the original route.
        if( steeringSession?.Transport is IAsyncDisposable steerTx )
        {
            // A failed detach returns without refusing and without setting Pending, so the applied
            // decision is left unmarked.
            if( steerTx is not IChatContextBoundaryTransport detach || !await detach.TryDetachAsync( run.ct ).ConfigureAwait( false ) )
            {
                return events;
            }
            steeringSession.Transport = null;
        }

        bool sameProviderHandle = adaptiveRoute?.Provider == target.Provider && adaptiveRoute?.Model == target.Model;
        // The live binding is the one on the last Responses output part found anywhere in the
        // transcript.
        ProviderContextBinding? live = providerTranscript.SelectMany( m => m.Parts ).OfType<ResponsesOutputPart>().LastOrDefault()?.Binding;

        // Only an exact-handle move may carry an empty local configuration marker.
        // Changed handles and stale/mismatched authority use canonical reconstruction.
        int lastBoundary = providerTranscript.Count - 1;
        // Example: for [user, assistant, user], lastBoundary is 2, and the update is inserted at
        // index 2, just before the final user turn; the last check keeps a second update from
        // stacking directly before that turn.
        if( sameProviderHandle &&
            adaptive.OriginalRequestEffort is not null &&
            target.Effort is not null &&
            live is not null && live.AuthorityDigest == adaptive.State.Authority.Digest &&
            ResponsesConfigurationUpdateCapability.Evaluate( target.Provider, target.Model, target.Effort, "responses-http" ).Supported &&
            lastBoundary >= 0 && providerTranscript[ lastBoundary ].Role == ChatRole.User &&
            !providerTranscript.SelectMany( m => m.Parts ).Any( p => p is ResponsesCompactionPart ) &&
            (lastBoundary == 0 || !providerTranscript[ lastBoundary - 1 ].Parts.Any( p => p is ResponsesConfigurationUpdatePart )) )
        {
            providerTranscript.Insert( lastBoundary, new ChatMessage( ChatRole.System, [new ResponsesConfigurationUpdatePart( target.Effort, live )] ) );
            adaptive.OriginalRequestEffort ??= adaptiveRoute?.Effort;
            adaptiveBoundary = "responses-configuration-update";
        }
        else
        {
            // Rebuilding needs both the checkpoint store and a working context; if either is
            // missing, the result is null and the proposal is refused.
            IReadOnlyList<ChatMessage>? rebuilt = run.engine._contextCheckpoints is not null && run.session.WorkingContext is { } context
                ? await run.engine._contextCheckpoints.ReconstructProviderAsync( context, providerTranscript, run.ct ).ConfigureAwait( false )
                : null;

            if( rebuilt is null )
            {
                adaptive.State = await run.engine._adaptiveCoordinator.RefuseProposalAsync( adaptive.State, applied, "current-source-reconstruction-unavailable", "response-boundary", run.ct ).ConfigureAwait( false );
                return events;
            }

            providerTranscript = [.. rebuilt];
            adaptive.OriginalRequestEffort = target.Effort;
            adaptiveBoundary = "reconstructed-response-boundary";
        }

        // The previous response id and continuation input belong to the old route, so they are
        // dropped before the pin moves to the target.
        nativePreviousResponseId = null;
        nativeContinuationInput.Clear();
        pinnedProvider = target.Provider;
        pinnedModel = target.Model;
        pinnedProvenance = allowAnyProviderFallback ? LlmOverrideProvenance.ProviderFallback : initialRouteProvenance;
        adaptive.EffectiveEffort = target.Effort;
        // Recording the decision as pending makes the check at the top skip it on later calls.
        adaptive.Pending = applied;
        return events;
    }
    }
}
