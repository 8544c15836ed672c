/*
 * How the router asks Model Scout for routes and turns lane candidates into admitted selections.
 * TryGetModelScoutDefaultAsync asks only when a Scout is registered and automatic selection is on;
 * readmitting an exact route asks the Scout for that provider and keeps the answer only when it
 * names the same model. Every routed recommendation records its candidates as capability evidence.
 * For replacement searches a lane candidate is probed with a one-line prompt, described as a Scout
 * candidate from its catalog entry and performance memory, and admitted under the failed
 * selection's envelope. Execution slots come from a per-provider limiter sized by the provider's
 * concurrency.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Catalog;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Execution;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

public partial class LlmRouter
{
    /// <summary>
    /// Keys are case-insensitive: either the provider name alone or the provider name plus "|" plus
    /// the capacity scope. A semaphore's size is fixed when its key is first used, and nothing here
    /// removes or resizes one, so a later change in a provider's concurrency limit does not affect
    /// a limiter that already exists.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _executionLimiters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gate in front of RouteAsync. It returns null without building any request when there is no
    /// Scout or automatic Scout selection is switched off; otherwise it passes the policy source
    /// and the stalled-evidence retry flag straight through.
    /// </summary>
    private async Task<LlmModelSelection?> TryGetModelScoutDefaultAsync(
        string functionType,
        string prompt,
        LlmCallContext context,
        bool requiresVision,
        LlmRouterOptions? options,
        LlmModelSelection? policySource,
        bool retryStalledCandidateEvidence)
    {
        // The Scout null check comes first, so the enablement check is never awaited when no Scout
        // is registered.
        if (_modelScout is null || !await IsAutomaticModelScoutSelectionEnabledAsync().ConfigureAwait(false)) return null;
        // RouteAsync takes its arguments in a different order (options, policySource,
        // functionType, context, requiresVision, prompt, retry), so the positions here must match
        // that signature, not this one.
        return await RouteAsync(options, policySource, functionType, context, requiresVision, prompt, retryStalledCandidateEvidence).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the Scout for a default route that is none of <paramref name="excludedModelIds"/>. When
    /// it finds none and <paramref name="bootstrapUnmeasuredModels"/> is set, it asks once more
    /// without the measured-score and capability floor, unless weaker fallback is blocked.
    /// </summary>
    private async Task<LlmModelSelection?> TryGetModelScoutDefaultAsync(
        string functionType,
        string prompt,
        LlmCallContext context,
        bool requiresVision,
        LlmRouterOptions? options,
        IReadOnlyCollection<string>? excludedModelIds,
        bool bootstrapUnmeasuredModels)
    {
        // The cast to LlmModelSelection? selects the gate overload above; a bare null would be
        // ambiguous between the two overloads. There is no policy source and no stalled-evidence
        // retry, so the floor, tier and flags come only from options.
        var selection = await TryGetModelScoutDefaultAsync(functionType, prompt, context, requiresVision, options, (LlmModelSelection?)null, false).ConfigureAwait(false);
        // A null options counts as not blocking weaker fallback, so bootstrapping still runs when
        // no options were given.
        if (selection is null && bootstrapUnmeasuredModels && options?.BlockWeakerPolicyFallback != true)
        {
            // Only two settings are relaxed for the second ask; the required tier and every other
            // option stay as CloneRouterOptions returns them.
            var unmeasured = CloneRouterOptions(options);
            unmeasured.RequireMeasuredCapabilityScore = false;
            unmeasured.MinimumCapabilityScore = null;
            selection = await TryGetModelScoutDefaultAsync(functionType, prompt, context, requiresVision, unmeasured, (LlmModelSelection?)null, false).ConfigureAwait(false);
        }

        // Exclusion is applied after the Scout answers, and a hit yields null without asking
        // again. Only the model name is compared, case-insensitively, so an excluded "m" also
        // rejects a pick of "M" under any provider.
        return selection is not null && excludedModelIds?.Contains(selection.Model, StringComparer.OrdinalIgnoreCase) == true ? null : selection;
    }

    /// <summary>
    /// Asks the Scout to admit exactly provider/model again under the given envelope. Returns null
    /// when it picks anything else; a timeout of <paramref name="cancellationToken"/> surfaces as
    /// an OperationTimeoutException.
    /// </summary>
    private async Task<LlmModelSelection?> TryReadmitExactAutomaticRouteAsync(
        string functionType,
        string? prompt,
        LlmCallContext context,
        string provider,
        string model,
        bool requiresVision,
        LlmRouterOptions? options,
        string reason,
        decimal? minimumCapabilityScore,
        ModelScoutTier? requiredTier,
        bool requireMeasuredCapabilityScore,
        bool blockWeakerPolicyFallback,
        bool? requireCurrentFunctionEvidence,
        CancellationToken cancellationToken = default)
    {
        // Without a Scout there is no readmission, and the caller's token is never examined.
        if (_modelScout is null) return null;
        var readmission = CloneRouterOptions(options);
        // Giving a provider with no model makes RouteAsync put that provider on the request, so
        // the Scout chooses within it; the exact model is checked against the answer at the end.
        readmission.OverrideProvider = provider;
        readmission.OverrideModel = null;
        // The floor and tier each take the stronger of the argument and the caller's options, so
        // readmission can never be looser than either one.
        readmission.MinimumCapabilityScore = StrongerCapabilityFloor(minimumCapabilityScore, options?.MinimumCapabilityScore);
        readmission.RequiredTier = StrongerRequiredTier(requiredTier, options?.RequiredTier);
        // The |= operators only switch flags on; a flag already set in options stays set, and a
        // null requireCurrentFunctionEvidence counts as false.
        readmission.RequireMeasuredCapabilityScore |= requireMeasuredCapabilityScore;
        readmission.BlockWeakerPolicyFallback |= blockWeakerPolicyFallback;
        readmission.RequireCurrentFunctionEvidence |= requireCurrentFunctionEvidence == true;
        // The linked token fires when either the caller's timeout token or the request's own token
        // fires, and it is disposed when the method returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, options?.RequestCancellationToken ?? default);
        readmission.RequestCancellationToken = linked.Token;
        LlmModelSelection? selection;
        try
        {
            // RouteAsync rethrows OperationCanceledException when the token it was given, the
            // linked token here, has fired, so cancellation from either source arrives at the
            // catch below.
            selection = await RouteAsync(readmission, null, functionType, context, requiresVision, prompt, false).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancelled caller token becomes a timeout, reported with a zero duration. If
            // only the request token fired, the filter fails and the original
            // OperationCanceledException propagates unchanged.
            throw new OperationTimeoutException("readmit", $"{provider}/{model}", TimeoutSource.Reasoning, TimeSpan.Zero, ex);
        }

        // RouteAsync can still return normally while the token fires, for example when its general
        // catch turns the failure into null, so the token is checked again and a late timeout wins
        // over any selection.
        if (cancellationToken.IsCancellationRequested)
            throw new OperationTimeoutException("readmit", $"{provider}/{model}", TimeoutSource.Reasoning, TimeSpan.Zero);
        // The comparison uses the registered name of the requested provider. On a match the reason
        // is replaced and both fallback fields are cleared, so the readmitted route cannot spill
        // over to a different model.
        return selection is not null && IsExactRouteIdentity(selection.Provider, selection.Model, ResolveRegisteredProviderName(provider), model)
            ? selection with { Reason = reason, FallbackProvider = null, FallbackModel = null }
            : null;
    }

    /// <summary>The Scout's decision; a stalled decision is asked once more when retrying is allowed. Its candidates become evidence.</summary>
    private async Task<ModelScoutRecommendationDecision> RecommendForRoutingAsync(
        ModelScoutRecommendationRequest request,
        CancellationToken cancellationToken,
        bool retryStalledCandidateEvidence)
    {
        // The null-forgiving operator relies on callers: RouteAsync, which calls this, returns
        // early when there is no Scout.
        var decision = await _modelScout!.RecommendAsync(request, cancellationToken).ConfigureAwait(false);
        // At most one extra ask, made only when nothing was selected and the failure says the
        // stalled evidence can be retried. The second decision replaces the first even if it fails
        // again.
        if (retryStalledCandidateEvidence && decision is { Selected: null, Failure: ModelScoutRecommendationFailure.CandidateEvidenceStalledCanRetry })
            decision = await _modelScout.RecommendAsync(request, cancellationToken).ConfigureAwait(false);
        // Every ranked candidate is recorded, eligible or not, and this happens before any caller
        // filtering.
        foreach (var ranked in decision.Ranked)
            ModelScoutEvidenceCatalog.Record(ranked.Candidate);
        return decision;
    }

    /// <summary>
    /// The decision's eligible candidates the router can run now, best first, each with its
    /// registered provider name. A cooling or out-of-quota route is kept at the end when
    /// rate-limited fallback is allowed and refused otherwise.
    /// </summary>
    private Task<List<(string Provider, ModelScoutRankedCandidate Candidate)>> GetExecutableModelScoutCandidatesAsync(
        ModelScoutRecommendationDecision decision,
        string functionType,
        LlmCallContext context,
        bool requiresVision,
        LlmRouterOptions? options,
        decimal? minimumCapabilityScore,
        ModelScoutTier tier,
        bool requireMeasuredCapabilityScore,
        bool allowRateLimitedFallback,
        List<ModelRouteRejection>? rejections)
    {
        // Two buckets keep routes that are usable now ahead of cooling or out-of-quota ones while
        // preserving the Scout's ranking inside each bucket.
        var ready = new List<(string, ModelScoutRankedCandidate)>();
        var limited = new List<(string, ModelScoutRankedCandidate)>();
        // Ineligible candidates are skipped silently and never appear in the rejections list.
        foreach (var ranked in decision.Ranked.Where(item => item.IsEligible))
        {
            var candidate = ranked.Candidate;
            // The name is resolved once, so the registry, cooldown and quota checks and any
            // rejection entry all use the registered provider name.
            var provider = ResolveRegisteredProviderName(candidate.Provider);
            // The checks run in order and stop at the first failure, so each refused candidate
            // gets exactly one reason. A null SupportsVision passes the vision check; only an
            // explicit false refuses.
            string? refusal = null;
            if (!_providerRegistry.HasProvider(provider))
                refusal = "the provider is not connected";
            else if (!ModelFamilyCatalog.CanRunFunction(candidate.Model, functionType))
                refusal = $"the model cannot run {functionType}";
            else if (requiresVision && candidate.SupportsVision == false)
                refusal = "the model cannot read images";
            else if (context.PrivacyClass == LlmPrivacyClass.LocalOnly && !candidate.IsLocal)
                refusal = "the request must stay on this device";
            else if (!MeetsCapabilityEnvelope(candidate.CapabilityScore, candidate.CapabilityEvidenceKind, minimumCapabilityScore, tier, requireMeasuredCapabilityScore))
                refusal = "the model is below the required capability";
            // Rejections are recorded only when the caller passed a list; RouteAsync passes one
            // only for explicit model requests.
            if (refusal is not null)
            {
                rejections?.Add(new ModelRouteRejection(provider, candidate.Model, refusal));
                continue;
            }

            // A route is ready only if the provider is off cooldown, this provider/model route is
            // off cooldown and the provider has usable quota; failing any one makes it limited.
            if (_cooldowns.IsProviderAvailable(provider) && _cooldowns.IsRouteAvailable(provider, candidate.Model) && _quota.HasUsableQuota(provider))
                ready.Add((provider, ranked));
            else if (allowRateLimitedFallback)
                limited.Add((provider, ranked));
            else
                rejections?.Add(new ModelRouteRejection(provider, candidate.Model, "the route is cooling down or out of quota"));
        }

        // Limited routes go after every ready one. For example, a ranking of A ready, B limited, C
        // ready comes out as A, C, B.
        ready.AddRange(limited);
        // No awaiting is done; the completed task only satisfies the async signature.
        return Task.FromResult(ready);
    }

    /// <summary>
    /// Missing score components become 0, missing evidence strings become empty, the latency
    /// estimate is truncated to whole milliseconds, and the candidate's own reason is preferred
    /// over the decision's.
    /// </summary>
    private static ModelScoutRuntimeDecisionReceipt BuildRuntimeDecisionReceipt(ModelScoutRecommendationDecision decision, ModelScoutRankedCandidate ranked)
    {
        var candidate = ranked.Candidate;
        var score = ranked.Score;
        return new ModelScoutRuntimeDecisionReceipt(
            new ModelScoutDecisionRouteReceipt
            {
                Provider = candidate.Provider,
                Model = candidate.Model,
                Total = score?.Total ?? 0m,
                Capability = score?.Capability ?? 0m,
                Speed = score?.Speed ?? 0m,
                Cost = score?.Cost ?? 0m,
                Reliability = score?.Reliability ?? 0m,
                EvidenceConfidence = score?.EvidenceConfidence ?? 0m,
                CapabilityScore = candidate.CapabilityScore,
                EstimatedLatencyMs = candidate.EstimatedLatencyMs is { } latency ? (int)latency : null,
                EstimatedCostUsd = candidate.EstimatedCostUsd,
                ReliabilityScore = candidate.ReliabilityScore,
                CapabilityProvenance = candidate.CapabilityEvidenceKind,
                EvidenceSource = candidate.EvidenceSource ?? candidate.CapabilityEvidenceSource ?? "",
                Eligible = ranked.IsEligible,
                Reason = ranked.Reason ?? decision.Reason,
                EvidenceVersion = candidate.EvidenceVersion ?? "",
                RoutingPrior = candidate.RoutingPrior
            },
            candidate.FunctionEvidence,
            decision.AuditCorrelationId);
    }

    /// <summary>A lane selection for the function, held to the capability envelope.</summary>
    private async Task<LlmModelSelection> ProduceCapabilityConstrainedLaneSelectionAsync(
        string functionType,
        LlmCallContext context,
        LlmPrivacyClass privacyClass,
        string prompt,
        LlmRouterOptions? options,
        string? strategy,
        bool requiresVision,
        ModelScoutCapabilityEnvelope envelope)
    {
        // The envelope and the caller's options are merged the same way as in readmission:
        // stronger floor, stronger tier, and the measured-score flag switched on if either side
        // sets it.
        var constrained = CloneRouterOptions(options);
        constrained.MinimumCapabilityScore = StrongerCapabilityFloor(envelope.MinimumCapabilityScore, constrained.MinimumCapabilityScore);
        constrained.RequiredTier = StrongerRequiredTier(envelope.RequiredTier, constrained.RequiredTier);
        constrained.RequireMeasuredCapabilityScore |= envelope.RequireMeasuredCapabilityScore;
        // The privacy class argument replaces the one in the context for this selection only.
        var selection = await SelectModelAsync(functionType, constrained, context with { PrivacyClass = privacyClass }, requiresVision).ConfigureAwait(false);
        // The merged envelope is stamped onto the result, so a later readmission of this selection
        // starts from the same floor and tier.
        return selection with
        {
            Strategy = strategy,
            ExecutionAdmissionPrompt = prompt,
            MinimumCapabilityScore = constrained.MinimumCapabilityScore,
            RequiredTier = constrained.RequiredTier,
            RequireMeasuredCapabilityScore = constrained.RequireMeasuredCapabilityScore
        };
    }

    /// <summary>
    /// Sends a one-line prompt to the lane candidate and judges it by whether it answered. The
    /// candidate is described from its catalog entry, the probe's latency and the route's
    /// reliability in performance memory.
    /// </summary>
    private async Task<ReferenceProbeJudgment> EvaluateReferenceProbeAsync(
        LaneRouteCandidate candidate,
        string functionType,
        LlmRouterOptions? options,
        ModelCatalogDocument catalog,
        CancellationToken cancellationToken)
    {
        // Either lookup may return null; the candidate built below then falls back to tier-based
        // capability and unknown reliability.
        var entry = catalog.Find(candidate.Provider, candidate.Model);
        var stats = ModelPerformanceMemoryStore.Find(candidate.Provider, candidate.Model, functionType);
        // Latency runs from here until the candidate object is built, so it includes the provider
        // lookup and the success or failure record, not just the reply.
        var started = DateTime.UtcNow;
        bool passed;
        string? reason = null;
        using (InternalCallout.Enter())
        {
            try
            {
                var provider = _providerRegistry.GetProvider(ResolveRegisteredProviderName(candidate.Provider));
                if (provider is null)
                {
                    passed = false;
                    reason = "the provider is not connected";
                }
                else
                {
                    // Replies are capped at 16 tokens. WaitAsync only stops the wait when the
                    // token fires; it does not cancel the provider call itself, which may continue
                    // in the background.
                    var response = await provider.GenerateResponseAsync("Reply with OK.", candidate.Model,
                        new Dictionary<string, object> { ["max_tokens"] = 16 }).WaitAsync(cancellationToken).ConfigureAwait(false);
                    // Passing depends only on Success; the content of the reply is not compared
                    // with the requested "OK".
                    passed = response.Success;
                    reason = response.ErrorMessage;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException or OperationCanceledException)
            {
                passed = false;
                reason = ex.Message;
            }
        }

        // The outcome is recorded under the candidate's provider name as given, not the resolved
        // registered name used for the lookup.
        if (passed) ProviderProbeService.RecordSuccess(candidate.Provider);
        else ProviderProbeService.RecordFailure(candidate.Provider);
        // The evidence kind is always CatalogPrior, even when the score falls back to ScoreForTier
        // because there is no catalog entry. Reliability is set only when memory holds at least
        // one call, and availability is the probe result itself.
        var probed = new ModelScoutCandidate
        {
            Provider = candidate.Provider,
            Model = candidate.Model,
            CapabilityScore = entry?.CapabilityScore ?? ScoreForTier(candidate.Tier),
            CapabilityEvidenceKind = ModelScoutCapabilityEvidenceKind.CatalogPrior,
            CapabilityEvidenceSource = $"website-catalog:{catalog.CatalogVersion}",
            EstimatedLatencyMs = (decimal)(DateTime.UtcNow - started).TotalMilliseconds,
            ReliabilityScore = stats is { Calls: > 0 } ? stats.SuccessRate : null,
            IsAvailable = passed,
            IsLocal = IsRegisteredLocalProvider(candidate.Provider),
            SupportsVision = entry?.SupportsVision,
            SupportsToolUse = entry?.SupportsTools,
            MaxContextTokens = entry?.MaxContextTokens
        };
        return new ReferenceProbeJudgment(passed, probed, reason);
    }

    /// <summary>
    /// Capability data comes from the candidate; the catalog entry only fills tool use and context
    /// size when the candidate leaves them null. An empty or null key becomes a null ApiKey. The
    /// reason names the candidate's provider as given, while Provider holds the registered name.
    /// </summary>
    private LlmModelSelection CreateSelectionFromRankedCandidate(
        ModelScoutCandidate candidate,
        ModelScoutRecommendationDecision decision,
        ModelScoutRankedCandidate ranked,
        ModelCatalogEntry? entry,
        string functionType,
        string? workloadClass,
        LlmRouterOptions? options,
        string apiKey) => new()
    {
        Provider = ResolveRegisteredProviderName(candidate.Provider),
        Model = candidate.Model,
        FunctionType = functionType,
        WorkloadClass = workloadClass,
        Reason = $"Probed replacement {candidate.Provider}/{candidate.Model}: {decision.Reason}",
        ApiKey = string.IsNullOrEmpty(apiKey) ? null : apiKey,
        AuditCorrelationId = decision.AuditCorrelationId,
        ExecutionSettings = BuildLaneExecutionSettings(entry?.Settings),
        SupportsToolUse = candidate.SupportsToolUse ?? entry?.SupportsTools,
        SupportsStructuredOutput = candidate.SupportsStructuredOutput,
        MaxContextTokens = candidate.MaxContextTokens ?? entry?.MaxContextTokens,
        CapabilityScore = candidate.CapabilityScore,
        CapabilityEvidenceKind = candidate.CapabilityEvidenceKind,
        CapabilityEvidenceSource = candidate.CapabilityEvidenceSource,
        ModelScoutDecisionReceipt = BuildRuntimeDecisionReceipt(decision, ranked),
        Context = FunctionTypeProfiles.Resolve(functionType)
    };

    /// <summary>
    /// A replacement on an inventory route the provider reports ready: the failed selection's
    /// policy carried onto the inventory's model, or null when the route is not ready.
    /// </summary>
    private async Task<LlmModelSelection?> CreateReplacementSelectionFromInventoryAsync(
        LlmModelSelection failedSelection,
        LaneAvailableModel inventory,
        LlmRouterOptions? options,
        string functionType)
    {
        // Returns null for an unknown provider or a route on cooldown. The cooldown check uses the
        // provider's own ProviderName, which is also the name placed in the replacement.
        var provider = _providerRegistry.GetProvider(ResolveRegisteredProviderName(inventory.Provider));
        if (provider is null || !_cooldowns.IsRouteAvailable(provider.ProviderName, inventory.Model)) return null;
        // Only providers that implement the readiness interface are asked; every other provider is
        // treated as ready. The second element of the readiness result is ignored.
        if (provider is ILlmProviderRuntimeReadiness readiness)
        {
            // Only the request token bounds the readiness check, and with no options it is not
            // bounded at all.
            var (ready, _) = await readiness.CheckRuntimeReadinessAsync(inventory.Model, options?.RequestCancellationToken ?? default).ConfigureAwait(false);
            if (!ready) return null;
        }

        // The reason reads, for example, "Replaced with the ready local default p/m after q/n
        // failed".
        return InventoryReplacement(failedSelection, inventory, provider.ProviderName, functionType, "Replaced with the ready local default");
    }

    /// <summary>
    /// The active local default as a replacement without asking the runtime first: it needs no
    /// network, so the call itself finds out whether the model loads.
    /// </summary>
    private Task<LlmModelSelection?> CreateNetworkOptionalActiveReplacementFromInventoryAsync(
        LlmModelSelection failedSelection,
        LaneAvailableModel inventory,
        LlmRouterOptions? options,
        string functionType)
    {
        // Unlike the readiness-checked variant, this one checks neither cooldown nor runtime
        // readiness. It requires only a registered provider and an inventory entry marked as the
        // active local default.
        var provider = _providerRegistry.GetProvider(ResolveRegisteredProviderName(inventory.Provider));
        return Task.FromResult(provider is null || !inventory.IsActiveLocalDefault
            ? null
            : InventoryReplacement(failedSelection, inventory, provider.ProviderName, functionType, "Replaced with the active local default"));
    }

    /// <summary>
    /// Tool support and context size come from the inventory entry; pinning and the audit
    /// correlation id are copied from the failed selection.
    /// </summary>
    private static LlmModelSelection InventoryReplacement(LlmModelSelection failed, LaneAvailableModel inventory, string provider, string functionType, string reason)
        => CarryRoutePolicy(failed, new LlmModelSelection
        {
            Provider = provider,
            Model = inventory.Model,
            FunctionType = functionType,
            Reason = $"{reason} {provider}/{inventory.Model} after {failed.Provider}/{failed.Model} failed",
            IsUserPinned = failed.IsUserPinned,
            AuditCorrelationId = failed.AuditCorrelationId,
            SupportsToolUse = inventory.SupportsTools,
            MaxContextTokens = inventory.MaxContextTokens
        }, isFallback: true);

    /// <summary>
    /// The frontier gate builds the exception only when frontier models are required and a gate
    /// exists; otherwise a generic blocked exception is built.
    /// </summary>
    private Exception CreateLaneSelectionBlockedException(
        string functionType,
        string? sessionId,
        LlmLaneRouteOverride? explicitOverride,
        bool requireFrontier,
        LaneRouteSelectionResult selection,
        IReadOnlyList<LaneAvailableModel> inventory)
    {
        // A missing session id is passed to the gate as an empty string.
        if (requireFrontier && _laneFrontierGate is not null)
            return _laneFrontierGate.BuildBlockedException(sessionId ?? string.Empty, functionType, selection, inventory);
        // The selection's own failure message wins; otherwise the text names the explicit override
        // when there is one.
        var message = selection.FailureMessage
            ?? (explicitOverride is null
                ? $"No available model can run {functionType} right now."
                : $"{explicitOverride.Provider}/{explicitOverride.Model} cannot run {functionType} right now.");
        // The failure kind's enum name is stored in the exception's Data, so callers can read the
        // kind without parsing the message.
        return new LlmRouteSelectionBlockedException(message)
        {
            Data = { [LaneFailureKindExceptionDataKey] = selection.FailureKind.ToString() }
        };
    }

    /// <summary>The catalog route's settings as plain values a provider accepts.</summary>
    private static IDictionary<string, object>? BuildLaneExecutionSettings(IReadOnlyDictionary<string, JsonElement>? settings)
    {
        // A null or empty settings map yields null, not an empty dictionary.
        if (settings is not { Count: > 0 }) return null;
        // Keys are case-insensitive, so two settings that differ only in case collapse into one,
        // and the later one wins.
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, element) in settings)
        {
            // Whole numbers become long and all other numbers double: 2048 becomes long 2048, 0.7
            // becomes double 0.7, and 1e3 fails TryGetInt64 and becomes double 1000. Objects and
            // arrays are cloned so they outlive their JsonDocument.
            object? value = element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var whole) ? whole : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => element.Clone()
            };
            // JSON null and undefined settings are dropped, so a map containing only nulls returns
            // an empty dictionary.
            if (value is not null) values[key] = value;
        }

        return values;
    }

    /// <summary>The provider as the router executes it; throws when it is not registered.</summary>
    private Provider GetProviderForSelection(string providerName)
    {
        // An unregistered name throws rather than returning null, unlike the registry lookups used
        // elsewhere in this class.
        var inner = _providerRegistry.GetProvider(providerName)
            ?? throw new LlmModelRequestUnavailableException($"The provider '{providerName}' is not available.");
        var local = IsRegisteredLocalProvider(inner.ProviderName);
        // Subscription CLI providers are checked before locality: a provider named ClaudeCode gets
        // its own transport, other CLI providers share one, and non-CLI providers are local
        // runtime or HTTP.
        var transport = SubscriptionCliProviders.IsSubscriptionCliProvider(inner.ProviderName)
            ? string.Equals(inner.ProviderName, "ClaudeCode", StringComparison.OrdinalIgnoreCase) ? ProviderTransport.ClaudeCode : ProviderTransport.SubscriptionCli
            : local ? ProviderTransport.LocalRuntime : ProviderTransport.Http;
        // Local providers need no authentication, are limited to one concurrent execution and keep
        // vision local; Ollama-family ones hold the runtime exclusively. Remote providers have no
        // set limit, which GetExecutionLimiter turns into 64.
        return new Provider(
            inner,
            requiresAuthentication: inner is not ICredentialFreeLlmProvider && !local,
            transport,
            local ? OllamaProviderFamily.IsOllamaFamily(inner.ProviderName) ? ProviderRuntimePosture.LocalExclusive : ProviderRuntimePosture.LocalShared : ProviderRuntimePosture.Remote,
            local ? 1 : null,
            local ? VisionPolicy.LocalOnly : VisionPolicy.CloudAllowed);
    }

    /// <summary>A custom OpenAI-compatible source carries its own key in its source settings.</summary>
    private static bool IsRegisteredCustomOpenAiProvider(Provider provider) => provider.Inner is ConfiguredCompatibleProvider;

    private SemaphoreSlim GetExecutionLimiter(Provider provider, LlmRouterOptions? options)
    {
        // With no provider limit a default of 64 slots is used; a local provider gets 1 because of
        // GetProviderForSelection.
        var limit = provider.ExecutionConcurrencyLimit ?? 64;
        // With a scope set, provider "p" and scope "batch" use the key "p|batch", so each scope
        // gets its own pool of slots for the same provider.
        var scope = string.IsNullOrWhiteSpace(options?.ProviderExecutionCapacityScope) ? provider.Name : $"{provider.Name}|{options.ProviderExecutionCapacityScope}";
        // The limit applies only when the key is first seen; later calls reuse the existing
        // semaphore whatever limit they compute.
        return _executionLimiters.GetOrAdd(scope, _ => new SemaphoreSlim(limit, limit));
    }

    /// <summary>
    /// Local providers get the local-model limit and all others the interactive one, both cut by
    /// the external-work deadline.
    /// </summary>
    private int GetModelTimeoutWithOverride(string provider, string model, LlmRouterOptions? options)
        => BoundByDeadline(IsRegisteredLocalProvider(provider) ? _timeouts.LocalModelSeconds : _timeouts.InteractiveSeconds, options);

    /// <summary>
    /// Only background calls get the background limit; every other interactivity level uses the
    /// interactive one.
    /// </summary>
    private int GetModelTimeoutWithOverride(LlmCallContext context, LlmRouterOptions? options)
        => BoundByDeadline(context.Interactivity == LlmInteractivity.Background ? _timeouts.BackgroundSeconds : _timeouts.InteractiveSeconds, options);

    private int GetModelTimeoutWithOverride(string functionType, string? provider, string? model, LlmRouterOptions? options, LlmCallContext context)
    {
        // The limit starts from interactivity; for a registered local provider it becomes the
        // larger of that and the local-model limit, each already cut by the deadline.
        var seconds = GetModelTimeoutWithOverride(context, options);
        // For example, with a 60 s interactive limit, a 300 s local limit and 90 s left before the
        // deadline, a local call gets max(60, 90) = 90 seconds.
        return provider is not null && IsRegisteredLocalProvider(provider) ? Math.Max(seconds, BoundByDeadline(_timeouts.LocalModelSeconds, options)) : seconds;
    }

    /// <summary>The limit, cut to what is left before the caller's external-work deadline (at least one second).</summary>
    private static int BoundByDeadline(int seconds, LlmRouterOptions? options)
        => options?.ExternalWorkDeadline is { } deadline
            ? (int)Math.Max(1, Math.Min(seconds, (deadline - DateTimeOffset.UtcNow).TotalSeconds))
            : seconds;

    /// <summary>
    /// Selection for the router's own image and embedding calls. With quota admission a route
    /// whose provider is out of quota comes back inadequate instead of being used.
    /// </summary>
    private async Task<LlmModelSelection> SelectOptimalModelInternalAsync(
        string functionType,
        string prompt,
        LlmRouterOptions? options,
        bool requiresVision = false,
        bool consumeQuotaAdmission = true)
    {
        // The selection is produced first; quota is checked afterwards, and only for the chosen
        // provider.
        var selection = await SelectOptimalModelAsync(functionType, prompt, options, requiresVision).ConfigureAwait(false);
        // When out of quota the selection is still returned, marked inadequate with one blocker
        // appended to its existing ones. Passing false for consumeQuotaAdmission skips the check
        // altogether.
        if (consumeQuotaAdmission && !_quota.HasUsableQuota(selection.Provider))
            return selection with { IsAdequate = false, Blockers = [.. selection.Blockers, $"{selection.Provider} is out of quota right now."] };
        return selection;
    }
}
