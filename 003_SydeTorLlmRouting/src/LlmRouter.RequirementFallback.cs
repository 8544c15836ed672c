/*
 * Keeps a routed model selection admissible. When a selection fails its hard requirement check, it
 * is healed, swapped for its configured fallback, or replaced by a Model Scout candidate that is
 * itself rechecked. Otherwise the call ends in one of three exceptions, separating a temporary
 * gap, a blocked unproven route and an unsupported request. A similar swap to the configured
 * fallback covers selections that lack native tool use. Before the next alternate in a survival
 * set runs, the stored preference and set are reread and compared to the binding captured in the
 * session. Every swapped route passes through CarryRoutePolicy and is checked again.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Abstractions;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Returns the selection unchanged when GetRouteRequirementIssueAsync reports no issue (null).
    /// Otherwise it works through recovery steps in a fixed order, and the first step that returns
    /// a route ends the search. Only the first rejection text is quoted in the final messages.
    /// </summary>
    private async Task<LlmModelSelection> CarriedForwardRouteRequirementFallbackAsync(
        string functionType,
        string prompt,
        LlmModelSelection selection,
        bool requiresVision,
        LlmRouterOptions? options)
    {
        string? firstRejection = await GetRouteRequirementIssueAsync(
            selection, requiresVision, options).ConfigureAwait(false);
        if (firstRejection is null) return selection;
        // Only a not-installed rejection is handed to healing; any other rejection, or a heal that
        // returns null, goes on to the fallback logic.
        if (firstRejection == ModelNotInstalledIssue)
        {
            LlmModelSelection? healed =
                await TryHealMissingModelSelectionAsync(functionType, selection, requiresVision, options)
                    .ConfigureAwait(false);
            if (healed is not null) return healed;
        }

        // With fallback disabled, or either half of the fallback blank, the configured fallback
        // cannot be used, so an automatic scout pick is the only remaining option.
        if (options?.DisableFallback == true
            || string.IsNullOrWhiteSpace(selection.FallbackProvider)
            || string.IsNullOrWhiteSpace(selection.FallbackModel))
        {
            // A user-pinned selection, disabled fallback, or a user-supplied or user-confirmed
            // override all mark the route as the user's choice, so no automatic substitute is
            // considered for it.
            bool automaticFallbackRefused = selection.IsUserPinned
                || options?.DisableFallback == true
                || options?.OverrideProvenance is LlmOverrideProvenance.UserSupplied
                    or LlmOverrideProvenance.UserConfirmedInference;
            if (!automaticFallbackRefused
                && _modelScout is not null
                && await IsAutomaticModelScoutSelectionEnabledAsync().ConfigureAwait(false))
            {
                // The selection's own context wins. The profile for the function type is resolved
                // from the option hints only when no context is attached, and each missing hint is
                // passed as Unspecified.
                LlmCallContext modelScoutContext = selection.Context
                    ?? FunctionTypeProfiles.Resolve(
                        functionType,
                        options?.Interactivity ?? LlmInteractivity.Unspecified,
                        options?.PrivacyClass ?? LlmPrivacyClass.Unspecified,
                        options?.Urgency ?? LlmUrgency.Unspecified,
                        options?.Workload ?? LlmWorkloadKind.Unspecified);
                LlmModelSelection? modelScoutCandidate =
                    await TryGetModelScoutDefaultAsync(
                            functionType,
                            prompt,
                            modelScoutContext,
                            requiresVision,
                            options,
                            selection,
                            false)
                        .ConfigureAwait(false);
                if (modelScoutCandidate is not null)
                {
                    // A scout pick is not trusted by itself. It must pass the requirement check,
                    // and a rejected candidate falls through to the errors below instead of being
                    // returned.
                    string? candidateRejection = await GetRouteRequirementIssueAsync(
                        modelScoutCandidate,
                        requiresVision,
                        options,
                        true).ConfigureAwait(false);
                    if (candidateRejection is null) return modelScoutCandidate;
                }
            }
            string noFallbackMessage =
                $"Selected route {selection.Provider}/{selection.Model} cannot satisfy the hard " +
                $"requirements for {functionType}: {firstRejection}. " +
                $"No proven configured fallback is available.";
            // The temporary exception is reserved for automatic routes whose capability discovery
            // is still pending; user-owned routes, and routes with nothing pending, get
            // NotSupportedException.
            if (!automaticFallbackRefused
                && IsAutomaticCapabilityDiscoveryPending(selection, firstRejection, options))
                throw new LlmRouteTemporarilyUnavailableException(noFallbackMessage);
            throw new NotSupportedException(noFallbackMessage);
        }

        // The fallback provider name is normalized to its registered form so the receipt
        // comparison below compares like with like; the model string is used as is.
        string carryProvider = ResolveRegisteredProviderName(selection.FallbackProvider);
        string carryModel = selection.FallbackModel!;
        bool exactUserFallback = selection.IsUserPinned
            || options?.OverrideProvenance is LlmOverrideProvenance.UserSupplied
                or LlmOverrideProvenance.UserConfirmedInference;
        ModelScoutRuntimeDecisionReceipt? carryReceipt = selection.FallbackModelScoutDecisionReceipt;
        // The receipt proves this fallback only if its selected entry is eligible and names
        // exactly the same provider and model after the same normalization; a receipt for any
        // other route does not count.
        bool fallbackHasMatchingReceipt = carryReceipt is not null
            && carryReceipt.Selected.Eligible
            && IsExactRouteIdentity(
                carryProvider,
                carryModel,
                ResolveRegisteredProviderName(carryReceipt.Selected.Provider),
                carryReceipt.Selected.Model);
        // Automatic fallbacks without proof are never used directly. The scout is first asked to
        // readmit this exact route, then to discover any other route, and the route is blocked
        // only if both fail.
        if (!exactUserFallback && !fallbackHasMatchingReceipt)
        {
            if (_modelScout is not null
                && await IsAutomaticModelScoutSelectionEnabledAsync().ConfigureAwait(false))
            {
                LlmCallContext modelScoutContext = selection.Context
                    ?? FunctionTypeProfiles.Resolve(
                        functionType,
                        options?.Interactivity ?? LlmInteractivity.Unspecified,
                        options?.PrivacyClass ?? LlmPrivacyClass.Unspecified,
                        options?.Urgency ?? LlmUrgency.Unspecified,
                        options?.Workload ?? LlmWorkloadKind.Unspecified);
                // The primary's capability floor, tier and evidence settings are passed along so
                // readmission holds the fallback to the same bar the rejected route faced.
                LlmModelSelection? exactReadmitted =
                    await TryReadmitExactAutomaticRouteAsync(
                            functionType,
                            prompt,
                            modelScoutContext,
                            carryProvider,
                            carryModel,
                            requiresVision,
                            options,
                            $"Automatic configured fallback after {selection.Provider}/{selection.Model} " +
                            $"failed hard capability admission",
                            selection.MinimumCapabilityScore,
                            selection.RequiredTier,
                            selection.RequireMeasuredCapabilityScore,
                            selection.BlockWeakerPolicyFallback,
                            selection.RequireCurrentFunctionEvidence)
                        .ConfigureAwait(false);
                if (exactReadmitted is not null) return exactReadmitted;
                LlmModelSelection? failureDiscovered =
                    await TryGetModelScoutDefaultAsync(
                            functionType,
                            prompt,
                            modelScoutContext,
                            requiresVision,
                            options,
                            selection,
                            false)
                        .ConfigureAwait(false);
                if (failureDiscovered is not null)
                {
                    string? discoveredRejection = await GetRouteRequirementIssueAsync(
                            failureDiscovered,
                            requiresVision,
                            options,
                            true)
                        .ConfigureAwait(false);
                    if (discoveredRejection is null) return failureDiscovered;
                }
            }
            // Also reached when the scout is absent or disabled, so an unproven automatic fallback
            // is blocked rather than used.
            throw new LlmRouteSelectionBlockedException(
                $"Automatic fallback {carryProvider}/{carryModel} for {functionType} had no " +
                $"matching Model Scout decision receipt; unproven or surprise-cost routing was blocked.");
        }

        // Capability fields come from the Fallback* values recorded on the primary selection, not
        // from a fresh lookup. The fallback's audit correlation id is preferred, and the primary's
        // is used when it is null. No fallback fields are set on this selection.
        LlmModelSelection carried = new()
        {
            Provider = carryProvider,
            Model = carryModel,
            IsDefault = false,
            IsUserPinned = selection.IsUserPinned,
            Reason = $"Capability fallback for {functionType}: primary {selection.Provider}/{selection.Model} was rejected ({firstRejection})",
            Context = selection.Context,
            AuditCorrelationId = selection.FallbackAuditCorrelationId ?? selection.AuditCorrelationId,
            SupportsToolUse = selection.FallbackSupportsToolUse,
            SupportsStructuredOutput = selection.FallbackSupportsStructuredOutput,
            MaxContextTokens = selection.FallbackMaxContextTokens,
            CapabilityEvidenceSource = selection.FallbackCapabilityEvidenceSource
        };
        LlmModelSelection forwarded = CarryRoutePolicy(selection, carried, true);
        // Even a user-chosen or receipt-backed fallback must pass the requirement check; a
        // rejection throws with both reasons, so neither failure is hidden.
        string? carriedRejection = await GetRouteRequirementIssueAsync(
                forwarded, requiresVision, options, allowFunctionImplied: true)
            .ConfigureAwait(false);
        if (carriedRejection is not null)
            throw new NotSupportedException(
                $"Selected route {selection.Provider}/{selection.Model} cannot satisfy the hard requirements for {functionType}: {firstRejection}. " +
                $"Configured fallback {forwarded.Provider}/{forwarded.Model} was also rejected: {carriedRejection}.");
        // Each time a fallback replaces the primary, the warning records both routes and the
        // primary's rejection reason.
        _logger.LogWarning(
            "Route {Provider}/{Model} was rejected for {FunctionType} ({Reason}); using proven fallback {FallbackProvider}/{FallbackModel}",
            selection.Provider, selection.Model, functionType, firstRejection, forwarded.Provider, forwarded.Model);
        return forwarded;
    }

    /// <summary>
    /// Returns the current survival set for the next alternate only while the
    /// active preference and signed survival set still match the binding
    /// captured by the iteration session.
    /// </summary>
    private async Task<LlmRouteSurvivalSet> CurrentSurvivalSetForNextAlternateOrThrowAsync(
        RouteSurvivalAttemptSession session,
        CancellationToken cancellationToken)
    {
        // Preference and survival set are reread on every call instead of taken from the session,
        // because the check is whether they changed since the session captured them.
        LlmFunctionPreference? preference =
            await _settingsProvider.GetFunctionPreferenceAsync(session.FunctionType)
                .WaitAsync(cancellationToken).ConfigureAwait(false);
        LlmRouteSurvivalSet? currentSet =
            await _settingsProvider.GetRouteSurvivalSetAsync(session.FunctionType, cancellationToken)
                .ConfigureAwait(false);
        // Any of these ends the run: no preference, a user pin, a disabled preference, no stored
        // set, a different mutation revision (compared exactly), a different proof bundle hash
        // (compared ignoring case), or a set that fails validation against the current preference
        // version.
        if (preference is null ||
            LlmPreferenceAuthors.IsUserPinned(preference.PinnedByUserAt) ||
            !preference.IsEnabled ||
            currentSet is null ||
            !string.Equals(currentSet.MutationRevision,
                session.SurvivalSet.MutationRevision, StringComparison.Ordinal) ||
            !string.Equals(currentSet.ProofBundleSha256,
                session.SurvivalSet.ProofBundleSha256, StringComparison.OrdinalIgnoreCase) ||
            !LlmRouteSurvivalSetValidation.TryValidate(
                currentSet,
                FunctionPreferenceVersion.Capture(session.FunctionType, preference),
                out _))
        {
            throw new SurvivalBindingChangedException(
                $"The proof-bound route survival set for {session.FunctionType} changed before " +
                "the next alternate could execute.");
        }
        // The freshly read set is returned, not the session copy; after the checks above both
        // share the same revision and proof hash.
        return currentSet;
    }

    /// <summary>
    /// Returns a capable copy of a selection or a configured fallback when the
    /// selected model lacks the function's native tool-use/structured-output
    /// capability. This is a selection invariant, not an output-validation hook.
    /// </summary>
    private async Task<LlmModelSelection> CapableToolUseSelectionAsync(
        string functionType,
        LlmModelSelection selection,
        LlmRouterOptions? options)
    {
        // A null issue means the selection already passes the tool-use check, so it is returned
        // unchanged and the fallback is never examined.
        string? issue = GetToolUseSelectionIssue(selection);
        if (issue is null) return selection;
        if (!string.IsNullOrWhiteSpace(selection.FallbackProvider)
            && !string.IsNullOrWhiteSpace(selection.FallbackModel))
        {
            // The swap makes the old primary the new fallback, so the rejected route stays
            // recorded on the carried selection. Capability fields are taken from the primary's
            // Fallback* values.
            LlmModelSelection carried = CarryRoutePolicy(selection,
                new LlmModelSelection
                {
                    Provider = ResolveRegisteredProviderName(selection.FallbackProvider),
                    Model = selection.FallbackModel!,
                    FallbackProvider = selection.Provider,
                    FallbackModel = selection.Model,
                    IsDefault = false,
                    Reason = $"Tool-use fallback: primary {selection.Provider}/{selection.Model} is incompatible ({issue})",
                    Context = selection.Context,
                    AuditCorrelationId = selection.AuditCorrelationId,
                    SupportsToolUse = selection.FallbackSupportsToolUse,
                    SupportsStructuredOutput = selection.FallbackSupportsStructuredOutput,
                    MaxContextTokens = selection.FallbackMaxContextTokens,
                    CapabilityEvidenceSource = selection.FallbackCapabilityEvidenceSource
                }, true);
            // The vision need is read from options here, defaulting to false when options are
            // null, because this method receives no separate flag.
            string? carriedRejection = await GetRouteRequirementIssueAsync(
                    carried, options?.RequiresVision ?? false, options, allowFunctionImplied: true)
                .ConfigureAwait(false);
            // The fallback is used only if it passes both the tool-use check and the requirement
            // check. Unlike the capability path, a failure here never consults Model Scout.
            if (GetToolUseSelectionIssue(carried) is null
                && carriedRejection is null)
            {
                _logger.LogWarning("Tool-use route {Provider}/{Model} is incompatible for {FunctionType}; using configured fallback {FallbackProvider}/{FallbackModel}", selection.Provider, selection.Model, functionType, carried.Provider, carried.Model);
                return carried;
            }
        }
        // The message quotes only the primary's tool-use issue, even when a configured fallback
        // existed and was rejected.
        throw new NotSupportedException(
            $"Selected route {selection.Provider}/{selection.Model} cannot execute native tool use for {functionType}: {issue}. " +
            $"Configure a tool-capable fallback or ask Model Scout to find one.");
    }
}
