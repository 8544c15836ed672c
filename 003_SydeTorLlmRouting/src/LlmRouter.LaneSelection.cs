/*
 * Turns a function type and request options into a primary model and an optional fallback model.
 * It first decides whether a frontier-tier model is required, maps the function to a lane, and
 * then takes an override from the request or from a saved lane preference, or blocks when
 * automatic mode is off and nothing is pinned. It then builds the lane inventory, may replace a
 * non-user local override with the active local default, narrows the inventory by a requested
 * provider, and asks the lane route selector for candidates. The first candidate becomes the
 * primary and the second the fallback; the result is admitted, logged and returned, and every
 * failure throws instead of quietly picking something weaker.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

/// <summary>
/// Resolves every LLM invocation to a model through the lane selector.
/// Routing fails explicitly instead of quietly downgrading quality.
/// </summary>
public partial class LlmRouter : ILlmRouter
{
    public async Task<LlmModelSelection> SelectModelAsync(
        string functionType,
        LlmRouterOptions? options,
        LlmCallContext context,
        bool requiresVision)
    {
        // When options are null nothing can cancel; the token is checked once here and then passed
        // only to the preference store and the inventory builder.
        var cancellationToken = options?.RequestCancellationToken ?? CancellationToken.None;
        cancellationToken.ThrowIfCancellationRequested();

        // With no frontier gate registered, the default state neither requires frontier nor allows
        // a one-time degraded pass.
        var frontierGate = _laneFrontierGate?.Evaluate(options?.SessionId, options?.TurnId)
            ?? new LaneFrontierGateState(false, false, "this workspace");
        // Any one of the three signals is enough, so RequiredTier Frontier with Medium complexity
        // still yields true; the flag also goes into lane resolution, so one function type can map
        // to different lanes.
        var requireFrontier = frontierGate.IsFrontierRequired
            || options?.RequiredTier == ModelScoutTier.Frontier
            || options?.TaskDemand?.Complexity == LlmTaskComplexity.High;
        var lane = FunctionLaneMap.Resolve(functionType, options?.TaskDemand, requireFrontier);

        // Frontier gating routes exclusively through the lane selector's tier
        // filter; a provider constraint is only set when a provider is
        // requested without a model.
        string? constraintProvider = null;

        // Without a preference store, automatic mode counts as on and there are no saved
        // overrides, so the saved-pin branch below never finds one.
        var preferences = _lanePreferenceStore is null
            ? new LlmLaneSettingsSnapshot(AutomaticModeEnabled: true, null, null, null, null)
            : await _lanePreferenceStore.GetAsync(cancellationToken).ConfigureAwait(false);

        // A full override needs both provider and model to be non-blank; a provider alone becomes
        // a constraint in the next branch, and a model alone is ignored.
        var requestOverride = !string.IsNullOrWhiteSpace(options?.OverrideProvider)
            && !string.IsNullOrWhiteSpace(options?.OverrideModel);
        LlmLaneRouteOverride? explicitOverride = null;
        var explicitOverrideIsUserChatPick = false;
        var overrideFromSavedPreference = false;
        if (requestOverride)
        {
            explicitOverride = new LlmLaneRouteOverride(
                Provider: ResolveRegisteredProviderName(options!.OverrideProvider!.Trim()),
                Model: options.OverrideModel!.Trim());
            var provenance = options.OverrideProvenance;
            // From a request, only chat picks and composer pins are flagged as user chat picks;
            // other provenances still override but without that flag.
            explicitOverrideIsUserChatPick = provenance
                is LlmOverrideProvenance.UserChatPick
                or LlmOverrideProvenance.ComposerMessagePin;
        }
        else if (!string.IsNullOrWhiteSpace(options?.OverrideProvider))
        {
            constraintProvider = ResolveRegisteredProviderName(options.OverrideProvider.Trim());
        }
        else
        {
            // Saved lane pins are read only when the request names no provider at all, so any
            // requested provider takes precedence over a saved pin.
            var savedOverride = preferences.GetOverride(lane);
            if (savedOverride is not null)
            {
                explicitOverride = new LlmLaneRouteOverride(
                    ResolveRegisteredProviderName(savedOverride.Provider),
                    savedOverride.Model);
                // A saved pin is flagged as a user pick and, through the second flag, is exempt
                // from the default convergence below.
                explicitOverrideIsUserChatPick = true;
                overrideFromSavedPreference = true;
            }
            else if (!preferences.AutomaticModeEnabled)
            {
                // Automatic mode off + no pin: the Select gear must not fall
                // back to catalog routing.
                var laneLabel = FunctionLaneMap.DisplayName(lane);
                var blocked = new LaneRouteSelectionResult
                {
                    FailureKind = LaneRouteFailureKind.NoAvailableCandidate,
                    FailureMessage =
                        $"Automatic AI model selection is turned off and no model is chosen for {laneLabel}.",
                };
                // A force-frontier lane records its own blocked state through
                // the frontier gate.
                if (requireFrontier && _laneFrontierGate is not null)
                {
                    // The inventory has not been built yet at this point, so the gate receives an
                    // empty model list.
                    throw _laneFrontierGate.BuildBlockedException(
                        options?.SessionId,
                        functionType,
                        blocked,
                        Array.Empty<LaneAvailableModel>());
                }

                // The failure kind name is stored in Data under LaneFailureKindExceptionDataKey,
                // so callers can tell this block apart without parsing the message.
                throw new LlmRouteSelectionBlockedException(blocked.FailureMessage!)
                {
                    Data = { [LaneFailureKindExceptionDataKey] = blocked.FailureKind.ToString() },
                };
            }
        }

        var laneInventory = await _laneInventoryBuilder.BuildAsync(cancellationToken).ConfigureAwait(false);
        var catalog = _modelCatalogProvider.Current;

        // Request overrides that are not exact user choices follow the local
        // provider's active default model; saved lane preferences keep theirs.
        var convergeToActiveDefault = explicitOverride is not null && !overrideFromSavedPreference;
        if (convergeToActiveDefault)
        {
            // Only request overrides reach this point; a ComposerMessagePin override is flagged as
            // a user chat pick above and has UserChatPick's value, so it keeps its model too.
            convergeToActiveDefault = options?.OverrideProvenance
                is not (LlmOverrideProvenance.UserChatPick
                    or LlmOverrideProvenance.ExactUserChoice
                    or LlmOverrideProvenance.SessionImportRestore);
        }

        var normalizedOverride = explicitOverride;
        if (convergeToActiveDefault)
        {
            var provider = explicitOverride!.Provider;
            var requestedModel = explicitOverride.Model;
            // The first local inventory member of the same provider is treated as the active
            // default; if there is none, the override is kept unchanged.
            var active = laneInventory.FirstOrDefault(member =>
                member.IsLocal
                && MemberMatchesProvider(member, provider));
            if (active is not null)
            {
                // Ollama-family models are compared by tag; for other providers, requested
                // "Llama3" and active "llama3 " count as the same after trimming and
                // case-insensitive comparison, so nothing is swapped.
                var sameModel = OllamaProviderFamily.IsOllamaFamily(provider)
                    ? OllamaProviderFamily.ModelTagEquals(requestedModel, active.Model)
                    : string.Equals(requestedModel.Trim(), active.Model.Trim(), StringComparison.OrdinalIgnoreCase);
                if (!sameModel)
                {
                    _logger.LogInformation(
                        "Converged non-user local override {Provider}/{Requested} to active local default {Active}",
                        provider, requestedModel, active.Model);
                    normalizedOverride = new LlmLaneRouteOverride(provider, active.Model);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(constraintProvider))
        {
            // The constraint filters the inventory before selection; if no member matches, the
            // selector sees an empty list and the call ends in the blocked exception below.
            laneInventory = laneInventory
                .Where(member => MemberMatchesProvider(member, constraintProvider))
                .ToList();
        }

        var powerSnapshot = _systemActivity?.Current();
        // An unknown power state, including having no system activity service, counts as not on
        // battery.
        var onBatteryPower = powerSnapshot is not null
            && powerSnapshot.PowerSource == PowerSource.Battery;
        // Up to four candidates are requested, but only the first two are used below.
        var request = new LaneRouteSelectionRequest
        {
            Lane = lane,
            ExplicitOverride = normalizedOverride,
            ExplicitOverrideIsUserChatPick = explicitOverrideIsUserChatPick,
            PrivacyClass = context.PrivacyClass,
            RequiresTools = options?.RequiresToolUse == true,
            RequiresVision = requiresVision,
            MinimumContextTokens = options?.MinimumContextTokens,
            RequireFrontier = requireFrontier,
            AllowDegradedOnce = frontierGate.AllowDegradedOnce,
            OnBatteryPower = onBatteryPower,
            MaxCandidates = 4,
        };
        var selection = _laneRouteSelector.Select(request, catalog, laneInventory);
        if (!selection.IsSuccess)
        {
            // The exception receives the possibly converged override and the possibly filtered
            // inventory, matching exactly what the selector saw.
            throw CreateLaneSelectionBlockedException(
                functionType,
                options?.SessionId,
                normalizedOverride,
                requireFrontier,
                selection,
                laneInventory);
        }

        var primary = selection.Candidates[0];
        // Provider names are normalized to their registered form before the catalog lookup and the
        // inventory match, so both use the same spelling.
        var primaryProvider = ResolveRegisteredProviderName(primary.Provider);
        var primaryCatalogEntry = catalog.Find(primaryProvider, primary.Model);
        var primaryInventoryMatch = laneInventory.FirstOrDefault(member =>
            MemberMatchesProvider(member, primaryProvider)
            && string.Equals(member.Model, primary.Model, StringComparison.OrdinalIgnoreCase));
        // A fallback exists only when the selector allows transient failover, the caller has not
        // disabled fallback, and a second candidate is present.
        var fallback = selection.AllowTransientFailover && (options?.DisableFallback != true)
            ? selection.Candidates.Count > 1 ? selection.Candidates[1] : null
            : null;
        var fallbackProvider = fallback is null
            ? null
            : ResolveRegisteredProviderName(fallback.Provider);
        var fallbackCatalogEntry = fallback is not null && fallbackProvider is not null
            ? catalog.Find(fallbackProvider, fallback.Model)
            : null;
        // Execution settings come only from the primary candidate; the fallback does not get its
        // own settings.
        var executionSettings = BuildLaneExecutionSettings(primary.Settings);

        // The selection counts as pinned when failover is not allowed, when an
        // override is in force, or when a provider constraint left no fallback.
        var secondaryPinMustSwitchEntry =
            !selection.AllowTransientFailover
            || explicitOverride is not null
            || (constraintProvider is not null && fallback is null);
        var correlationId = Guid.NewGuid().ToString("N");
        // Primary tool support falls back from catalog to inventory to true, while context size
        // has no default; a fallback missing from the catalog is still assumed to support tools.
        // RequiredTier is Frontier whenever frontier was required, otherwise the primary's own
        // tier, and weaker policy fallback is blocked only when frontier is required without a
        // degraded allowance.
        var selectionResult = new LlmModelSelection
        {
            Provider = primaryProvider,
            Model = primary.Model,
            FallbackProvider = fallbackProvider,
            FallbackModel = fallback?.Model,
            IsDefault = explicitOverride is null,
            IsUserPinned = secondaryPinMustSwitchEntry,
            Reason = primary.Reason,
            ExecutionSettings = executionSettings,
            AllowPreferenceMaterialization = false,
            Context = context,
            SupportsToolUse = primaryCatalogEntry?.SupportsTools
                ?? primaryInventoryMatch?.SupportsTools
                ?? true,
            SupportsStructuredOutput = true,
            MaxContextTokens = primaryCatalogEntry?.MaxContextTokens
                ?? primaryInventoryMatch?.MaxContextTokens,
            AuditCorrelationId = correlationId,
            CapabilityEvidenceSource = $"website-catalog:{catalog.CatalogVersion}",
            CapabilityScore = ScoreForTier(primary.Tier),
            CapabilityEvidenceKind = ModelScoutCapabilityEvidenceKind.CatalogEstimate,
            RequiredTier = requireFrontier
                ? ModelScoutTier.Frontier
                : ToModelScoutTier(primary.Tier),
            BlockWeakerPolicyFallback = requireFrontier && !frontierGate.AllowDegradedOnce,
            FallbackSupportsToolUse = fallbackCatalogEntry?.SupportsTools
                ?? (fallback is null ? null : true),
            FallbackMaxContextTokens = fallbackCatalogEntry?.MaxContextTokens,
            FallbackCapabilityScore = fallback is null ? null : ScoreForTier(fallback.Tier),
            SelectedByLaneRouter = true,
        };
        // The constraint label is "exact-user" whenever any override, request or saved, was in
        // force, and "manual" otherwise.
        ModelScoutExecutionAdmission.AdmitExactConstraint(
            functionType,
            selectionResult,
            explicitOverride is null ? "manual" : "exact-user");

        if (requireFrontier)
        {
            // A successful frontier selection clears the session's unavailable state kept by the
            // gate.
            _laneFrontierGate?.ClearUnavailable(options?.SessionId);
        }

        // The log shows "none" in place of the fallback when no fallback was chosen.
        _logger.LogDebug(
            "LaneRouter selected {Provider}/{Model} (tier={Tier}, lane={Lane}, failover={Failover}, catalog={CatalogVersion}) for {FunctionType}",
            selectionResult.Provider,
            selectionResult.Model,
            primary.Tier,
            lane,
            selectionResult.FallbackProvider is null ? "none" : $"{selectionResult.FallbackProvider}/{selectionResult.FallbackModel}",
            catalog.CatalogVersion,
            functionType);
        return selectionResult;
    }
}
