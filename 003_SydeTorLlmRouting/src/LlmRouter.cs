/*
 * Finds replacement routes when a failed call is pinned to one provider, makes one paid image call
 * per request, routes embedding calls, and checks a pre-reserved image budget handoff.
 * SelectOrCreateProviderConstrainedReplacementAsync tries the lane-ranked replacement first and
 * uses the local-inventory override path only when that finds nothing. GenerateImageAsync tightens
 * the caller's options in place for selection, restores them, and then runs the governor and guard
 * checks. It puts the mission budget and attempt estimate into ambient slots around the single
 * provider call and clears them in its finally. ClaimPreReservedImageBudgetAsync reads that same
 * PhysicalInvocationSlot, so it finds a budget only while such a call is in flight. EmbedAsync
 * works on a clone of the options and runs the synchronous provider embed on a pool thread.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Catalog;
using SydeTor.LlmRouting.Execution;
using SydeTor.LlmRouting.Services;
using SydeTor.LlmRouting.ToolUse;

namespace SydeTor.LlmRouting
{
    public partial class LlmRouter : ILlmRouter
    {
        /// <summary>
        /// Returns a replacement for a failed selection, using only routes of the constrained
        /// provider that carry the failed model. For vision work it first tries to re-admit the
        /// identical route. Otherwise, or if that fails, it walks the matching primary route and
        /// its close siblings. Each candidate is probed, ranked, keyed and admitted to a limiter
        /// and to process capacity. The first candidate that passes every step is returned. When no
        /// route qualifies the result is null.
        /// </summary>
        private async Task<LlmModelSelection?> SelectProviderConstrainedReplacementAsync(
            LlmModelSelection failedSelection,
            string functionType,
            string providerConstraint,
            LlmRouterOptions? options,
            ModelCatalogDocument catalog)
        {
            // Vision is required when the caller asks for it or when the function type itself
            // demands it, so an image function needs it even with null options.
            var requiresVision = options?.RequiresVision == true
                || ModelScoutFunctionRequirements.RequiresVision(functionType);
            string primaryProvider = ResolveRegisteredProviderName(failedSelection.Provider);
            // Uses the lane's ranking order and keeps routes whose registered provider name
            // matches the constraint and whose model equals the failed model. Both comparisons
            // ignore case.
            foreach (LaneRouteCandidate primary in _lane.RankRoutes(functionType, options).Where(item =>
                         string.Equals(ResolveRegisteredProviderName(item.Provider), providerConstraint, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(item.Model, failedSelection.Model, StringComparison.OrdinalIgnoreCase)))
            {
                if (requiresVision)
                {
                    // A failed image call may have partially consumed the callback body,
                    // but no image was accepted. Probe the identical route exactly once
                    // before widening to siblings without erasing caller cancellation.
                    LlmModelSelection? sameConstrained = null;
                    // A second pass runs whenever the first returns null or times out. Only a
                    // timeout on the first pass is caught by the filter below, so a timeout on the
                    // second pass leaves this method.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        using OperationTimeout.TimeoutLease timeout = OperationTimeout.Begin(
                            GetModelTimeoutWithOverride(failedSelection.Provider, failedSelection.Model, options),
                            "select",
                            $"{failedSelection.Provider}/{failedSelection.Model}",
                            TimeoutSource.Reasoning);
                        try
                        {
                            // Readmission reuses every constraint recorded on the failed
                            // selection: minimum score, tier, measured-score requirement,
                            // weaker-fallback block and current-evidence requirement. It always
                            // runs in the interactive context.
                            LlmModelSelection? selection = await TryReadmitExactAutomaticRouteAsync(
                                functionType, failedSelection.ExecutionAdmissionPrompt, LlmCallContext.Interactive,
                                failedSelection.Provider, failedSelection.Model, requiresVision, options,
                                "Re-admitted same automatic image route after a previously recorded call failure",
                                failedSelection.MinimumCapabilityScore,
                                failedSelection.RequiredTier,
                                failedSelection.RequireMeasuredCapabilityScore,
                                failedSelection.BlockWeakerPolicyFallback,
                                failedSelection.RequireCurrentFunctionEvidence,
                                timeout.Cancellation);
                            if (selection is not null)
                            {
                                // The readmitted selection keeps the caller's original strategy
                                // rather than whatever readmission assigned.
                                sameConstrained = selection with { Strategy = failedSelection.Strategy };
                                break;
                            }
                        }
                        catch (OperationTimeoutException) when (attempt == 0)
                        {
                            // Fall through to exactly one renewed probe.
                        }
                    }

                    if (sameConstrained is not null)
                    {
                        return sameConstrained;
                    }
                }

                // The primary route is also checked against the catalog. A missing entry, recorded
                // failure health, or a last outcome of Timeout moves on to the next matching route
                // without probing any siblings.
                ModelCatalogEntry? primaryEntry = catalog.Find(primary.Provider, primary.Model);
                if (primaryEntry is null || HasFailureHealth(primaryEntry.ResilienceHealth, out _) ||
                    primaryEntry.ResilienceHealth?.LastCallOutcome is ModelCallOutcome.Timeout)
                {
                    continue;
                }

                // RequiredTier.Value requires the failed selection to carry a tier. A null tier
                // throws InvalidOperationException here.
                var envelope = new ModelScoutCapabilityEnvelope(
                    failedSelection.MinimumCapabilityScore,
                    failedSelection.RequiredTier.Value,
                    failedSelection.RequireMeasuredCapabilityScore);
                LlmModelSelection constrained = await ProduceCapabilityConstrainedLaneSelectionAsync(
                    functionType,
                    LlmCallContext.Interactive,
                    LlmPrivacyClass.Standard,
                    failedSelection.ExecutionAdmissionPrompt ?? string.Empty,
                    options,
                    failedSelection.Strategy,
                    requiresVision,
                    envelope);
                // These hold the chosen candidate and the limiter slot and capacity it kept, so
                // the outer finally can see them.
                LlmModelSelection? selectedPrimary = null;
                SemaphoreSlim? selectedLimiter = null;
                ModelExecutionCapacity? selectedCapacity = null;
                try
                {
                    // The primary is tried first, followed by at most ReferenceSiblingLimit
                    // siblings, because Take applies only to the sibling query. A sibling must
                    // differ from the primary and neither may be a whole-provider route of the
                    // other. Its model must contain the primary's canonical model, share its
                    // canonical policy identity, and be able to run the function.
                    foreach (LaneRouteCandidate candidate in new[] { primary }.Concat(
                                 _lane.RankRoutes(functionType, options).Where(item =>
                                     !Equals(item, primary) &&
                                     !IsWholeProviderRoute(item, primary) &&
                                     !IsWholeProviderRoute(primary, item) &&
                                     item.Model.Contains(
                                         ProviderCatalogFactory.CanonicalValue(primary.Model),
                                         StringComparison.OrdinalIgnoreCase) &&
                                     ModelScoutDefaults.SameCanonicalPolicyIdentity(item.Model, primary.Model) &&
                                     ModelFamilyCatalog.CanRunFunction(item.Model, functionType))
                                 .Take(ModelScoutDefaults.ReferenceSiblingLimit)))
                    {
                        ModelCatalogEntry? entry = catalog.Find(candidate.Provider, candidate.Model);
                        // A candidate is skipped if it is absent, blocked, failure-marked or last
                        // timed out. It is also skipped unless it is a registered local provider,
                        // currently available, or has explicit usable quota. A vision candidate
                        // with no catalog capability score is further skipped when its scout
                        // evidence fails the envelope.
                        if (entry is null || entry.Blocked || HasFailureHealth(entry.ResilienceHealth, out _) ||
                            entry.ResilienceHealth?.LastCallOutcome is ModelCallOutcome.Timeout ||
                            !(IsRegisteredLocalProvider(candidate.Provider) || IsAvailable(candidate.Provider) || HasExplicitUsableQuota(entry)) ||
                            (requiresVision && !entry.CapabilityScore.HasValue &&
                             !ModelScoutEvidenceCatalog.Find(candidate.Provider, candidate.Model)?.MeetsCapabilityEnvelope(envelope) == true))
                        {
                            continue;
                        }

                        // Each probe gets its own token, limited to ReferenceProbeTimeoutSeconds
                        // and cut shorter by the caller's external-work deadline if there is one.
                        // The using disposes it at the end of every iteration.
                        using var authorization = TimeoutCancellation.ForRemainingExternalWork(
                            TimeSpan.FromSeconds(_timeouts.ReferenceProbeTimeoutSeconds),
                            options?.ExternalWorkDeadline);
                        // A probe that does not pass skips the candidate before ranking, so the
                        // ranker only ever sees probed candidates.
                        ReferenceProbeJudgment judgment = await EvaluateReferenceProbeAsync(
                            candidate, functionType, options, catalog, authorization.Token);
                        if (!judgment.Passed)
                        {
                            continue;
                        }

                        // The ranker receives only this one probed candidate, and Hugging Face
                        // limits are then applied against the catalog. Only eligible entries in
                        // the resulting decision are considered below.
                        ModelScoutRecommendationDecision decision = RouteEvidence.ApplyHuggingFaceLimitsWithPolicy(ModelScoutRanker.Rank(
                                [judgment.Candidate], functionType, failedSelection.WorkloadClass,
                                requiresVision, true, failedSelection.MinimumCapabilityScore), catalog);
                        // The ranked entry must meet the failed selection's capability envelope.
                        // Current function evidence is also required unless
                        // RequireCurrentFunctionEvidence is explicitly false, since null counts as
                        // true.
                        ModelScoutRankedCandidate? constrainedRanked = decision.Ranked.FirstOrDefault(item =>
                            item.IsEligible
                            && MeetsCapabilityEnvelope(item.Candidate.CapabilityScore, item.Candidate.CapabilityEvidenceKind,
                                failedSelection.MinimumCapabilityScore,
                                failedSelection.RequiredTier.Value,
                                failedSelection.RequireMeasuredCapabilityScore)
                            && (!(failedSelection.RequireCurrentFunctionEvidence ?? true)
                                || HasCurrentFunctionEvidence(item.Candidate, functionType)));
                        if (constrainedRanked is null)
                        {
                            continue;
                        }

                        Provider provider = GetProviderForSelection(candidate.Provider);
                        // A key is fetched only for providers that require authentication and are
                        // not registered custom OpenAI providers. All others proceed with an empty
                        // key.
                        string apiKey = provider.RequiresAuthentication && !IsRegisteredCustomOpenAiProvider(provider)
                            ? await _credentialProvider.GetApiKeyAsync(provider.Name, authorization.Token)
                            : string.Empty;
                        // An authenticated provider with a blank key is skipped before any limiter
                        // slot is taken, so nothing needs releasing.
                        if (provider.RequiresAuthentication && !IsRegisteredCustomOpenAiProvider(provider)
                            && string.IsNullOrWhiteSpace(apiKey))
                        {
                            continue;
                        }

                        SemaphoreSlim limiter = GetExecutionLimiter(provider, options);
                        // Wait(0) never blocks. A limiter with no free slot skips the candidate
                        // instead of queueing behind other calls.
                        if (!limiter.Wait(0))
                        {
                            continue;
                        }

                        // This flag tells the finally below whether the slot and capacity belong
                        // to the chosen candidate or must be handed back.
                        bool preserveLimiterOwnership = false;
                        ModelExecutionCapacity? processCapacity = null;
                        try
                        {
                            // The process-wide capacity check comes after the per-provider
                            // limiter. When it returns null, the continue still runs the finally,
                            // which releases the limiter slot just taken.
                            processCapacity = ModelExecutionAdmission.TryEnter(
                                provider.Name, provider.ExecutionConcurrencyLimit, provider.RuntimePosture,
                                options?.ProviderExecutionCapacityScope);
                            if (processCapacity is null)
                            {
                                continue;
                            }
                            // The selection records the exact envelope it was admitted under, with
                            // evidence defaulting to true and the vision flag included. It also
                            // carries the original prompt and the admission time, and it holds the
                            // capacity reservation. MinimumCapabilityScore.Value requires a
                            // minimum on the failed selection.
                            selectedPrimary = CreateSelectionFromRankedCandidate(judgment.Candidate, decision, constrainedRanked,
                                catalog.Find(candidate.Provider, candidate.Model),
                                functionType, failedSelection.WorkloadClass, options, apiKey) with
                            {
                                Strategy = failedSelection.Strategy,
                                ModelScoutConstraintAdmission = new ModelScoutConstraintAdmission(
                                    failedSelection.MinimumCapabilityScore.Value,
                                    failedSelection.RequiredTier.Value,
                                    failedSelection.RequireMeasuredCapabilityScore,
                                    failedSelection.RequireCurrentFunctionEvidence ?? true,
                                    requiresVision),
                                ExecutionAdmissionPrompt = failedSelection.ExecutionAdmissionPrompt,
                                AdmittedAtUtc = DateTime.UtcNow,
                                ProviderExecutionCapacityScope = options?.ProviderExecutionCapacityScope,
                                ProviderExecutionCapacity = processCapacity,
                                ProviderExecutionLimiter = limiter
                            };
                            selectedLimiter = limiter;
                            selectedCapacity = processCapacity;
                            preserveLimiterOwnership = true;
                            break;
                        }
                        finally
                        {
                            // Hands back the slot and any capacity for every candidate that was
                            // not chosen. This covers a null capacity, a thrown exception and the
                            // continue above.
                            if (!preserveLimiterOwnership)
                            {
                                processCapacity?.Dispose();
                                limiter.Release();
                            }
                        }
                    }

                    if (selectedPrimary is not null)
                    {
                        selectedCapacity = null;
                        selectedLimiter = null;
                        return selectedPrimary;
                    }
                }
                finally
                {
                    // Disposes the capacity and releases the limiter slot the loop kept for its
                    // chosen candidate when this block is left without returning it.
                    selectedCapacity?.Dispose();
                    selectedLimiter?.Release();
                }
            }

            // Reached only when no matching route, readmission or sibling produced a selection.
            return null;
        }

        /// <summary>
        /// Fallback for an explicit forced-provider override. It applies only when the override
        /// provenance forces a provider and the override provider resolves to the constrained
        /// provider.
        /// </summary>
        private async Task<LlmModelSelection?> SelectExplicitProviderOverrideReplacementAsync(
            LlmModelSelection failedSelection,
            string functionType,
            string providerConstraint,
            LlmRouterOptions? options,
            ModelCatalogDocument catalog)
        {
            // A null override provider is compared as an empty string, so it never matches a real
            // constraint.
            if (options?.OverrideProvenance is not { ForcesProvider: true }
                || !string.Equals(ResolveRegisteredProviderName(options.OverrideProvider ?? string.Empty), providerConstraint,
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Takes the first inventory model that is enabled, authenticated, not cooling down,
            // local and the active local default. It must also not be a LAN node by either check,
            // not be blocked in the catalog, and belong to the constrained provider.
            LaneAvailableModel? inventory = _lane.Inventory.FirstOrDefault(item =>
                item.IsEnabled && item.IsAuthenticated && !item.IsInCooldown && item.IsLocal && !item.IsLanNode
                && !OllamaProviderFamily.IsLanNode(item.Provider) && item.IsActiveLocalDefault
                && catalog.Find(item.Provider, item.Model)?.Blocked != true
                && string.Equals(ResolveRegisteredProviderName(item.Provider), providerConstraint,
                    StringComparison.OrdinalIgnoreCase));
            // With an inventory match, the regular inventory replacement is tried first. The
            // network-optional variant is tried only when the regular one returns null.
            return inventory is null
                ? null
                : await CreateReplacementSelectionFromInventoryAsync(failedSelection, inventory, options, functionType)
                  ?? await CreateNetworkOptionalActiveReplacementFromInventoryAsync(
                      failedSelection, inventory, options, functionType);
        }

        /// <summary>
        /// Composes the two replacement paths. The override fallback runs only when the lane-based
        /// search returns null.
        /// </summary>
        private async Task<LlmModelSelection?> SelectOrCreateProviderConstrainedReplacementAsync(
            LlmModelSelection failedSelection,
            string functionType,
            string providerConstraint,
            LlmRouterOptions? options,
            ModelCatalogDocument catalog)
        {
            // Both paths receive the same failed selection, function type, constraint, options and
            // catalog.
            return await SelectProviderConstrainedReplacementAsync(failedSelection, functionType, providerConstraint, options, catalog)
                ?? await SelectExplicitProviderOverrideReplacementAsync(failedSelection, functionType, providerConstraint, options, catalog);
        }

        /// <summary>
        /// Makes exactly one image call. It selects an image route under tightened capability
        /// rules, applies the governor and guard checks, and runs the call under ambient budget
        /// slots. A priced success must match a durable dispatched reservation before usage is
        /// recorded, and the outcome goes to reliability, quota, governor and memory stores.
        /// </summary>
        public async Task<LlmImageResult> GenerateImageAsync(
            LlmImageGenerationRequest request,
            string? preferredProvider = null,
            string? preferredModel = null,
            LlmRouterOptions? options = null)
        {
            // Rejects a blank prompt before selection, so no limiter or capacity is ever acquired
            // for it.
            if (string.IsNullOrWhiteSpace(request.Prompt))
                return new LlmImageResult { Success = false, ErrorMessage = "Image prompt cannot be empty." };

            // The effective minimum is computed from the caller's untouched options and is reused
            // later as the fallback minimum.
            var minimumCapabilityScore = EffectiveMinimumCapabilityScore(options);
            // The caller's options object is mutated in place for selection, so its four
            // constraint values are saved here and restored right after selection.
            decimal? previousMinimum = options?.MinimumCapabilityScore;
            ModelScoutTier? previousTier = options?.RequiredModelTier;
            bool previousMeasured = options?.RequireMeasuredCapabilityScore == true;
            bool? previousCurrentEvidence = options?.RequireCurrentFunctionEvidence;
            if (options is not null)
            {
                options.MinimumCapabilityScore = minimumCapabilityScore;
                // Raises the tier to at least MinimumAutonomousTier by comparing enum integer
                // values. A caller tier of null or Unassessed becomes MinimumAutonomousTier, and a
                // higher caller tier is kept.
                options.RequiredModelTier = (ModelScoutTier)Math.Max(
                    (int)(options.RequiredModelTier ?? ModelScoutTier.Unassessed),
                    (int)ModelScoutDefaults.MinimumAutonomousTier);
                options.RequireMeasuredCapabilityScore = true;
                // Fills in the evidence requirement only when the caller left it null. An explicit
                // false stays false.
                options.RequireCurrentFunctionEvidence ??= true;
            }

            LlmModelSelection selectedModel;
            try
            {
                // This timeout scope covers only the selection. Selection is asked to require vision
                // and not to consume quota admission.
                using (OperationTimeout.Begin(
                    GetModelTimeoutWithOverride(LlmCallContext.Interactive, options), "select", "image model",
                    TimeoutSource.Reasoning))
                {
                    selectedModel = await SelectOptimalModelInternalAsync(
                        ModelScoutFunctionCatalog.ImageGeneration, request.Prompt, options, requiresVision: true, consumeQuotaAdmission: false)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // From here on the options again hold the caller's values, so the later fallback to
                // options.RequiredModelTier sees the caller's original tier.
                if (options is not null)
                {
                    options.MinimumCapabilityScore = previousMinimum;
                    options.RequiredModelTier = previousTier;
                    options.RequireMeasuredCapabilityScore = previousMeasured;
                    options.RequireCurrentFunctionEvidence = previousCurrentEvidence;
                }
            }
            // An inadequate selection returns its blockers joined by single spaces, with no call
            // and no outcome recording.
            if (!selectedModel.IsAdequate)
            {
                return new LlmImageResult
                {
                    Success = false,
                    Provider = selectedModel.Provider,
                    Model = selectedModel.Model,
                    ErrorMessage = string.Join(" ", selectedModel.Blockers)
                };
            }

            // The selection may carry a limiter slot and process capacity. This method takes
            // ownership only when a limiter is present, and the finally then releases both.
            var processCapacity = selectedModel.ProviderExecutionCapacity;
            var limiter = selectedModel.ProviderExecutionLimiter;
            bool ownsSelectedExecutionReservation = limiter is not null;
            try
            {
                // Governor refusal returns its resilience scope and expiry so the caller can see
                // how long the route is held back.
                var allowed = ModelOperationGovernor.Evaluate(
                    selectedModel.Provider, selectedModel.Model, LlmCallContext.Interactive,
                    approximateLeaseExpiryUtc: selectedModel.LaneAdmissionExpiresAtUtc);
                if (!allowed.Success)
                {
                    return new LlmImageResult
                    {
                        Success = false, Provider = selectedModel.Provider, Model = selectedModel.Model,
                        ResilienceScope = allowed.ResilienceScope, ResilienceUntilUtc = allowed.UntilUtc,
                        ErrorMessage = allowed.Reason
                    };
                }

                // The guard falls back to the effective minimum when the selection has none. The
                // tier falls back to the caller's tier and then to Unassessed.
                var minimum = selectedModel.MinimumCapabilityScore ?? minimumCapabilityScore;
                var tier = selectedModel.RequiredTier ?? options?.RequiredModelTier ?? ModelScoutTier.Unassessed;
                // Rechecks the chosen route against the capability envelope with a local-only
                // vision policy for the image-generation function before any spending.
                var strictGuard = RouteGuardPolicy.CreateCapabilityGuard(
                    selectedModel.RequireMeasuredCapabilityScore,
                    selectedModel.Context.Cost, VisionPolicy.LocalOnly,
                    minimum, tier,
                    selectedModel.RequireCurrentFunctionEvidence ?? true,
                    ModelScoutFunctionCatalog.ImageGeneration, false, selectedModel.Provider, selectedModel.Model);
                if (strictGuard.Rejection is not null)
                {
                    return new LlmImageResult
                    {
                        Success = false,
                        Provider = selectedModel.Provider,
                        Model = selectedModel.Model,
                        ErrorMessage = strictGuard.Rejection
                    };
                }

                // Spawn-image audit log: confirm the caller's prompt actually
                // arrived here before the provider call. Capped so a giant
                // inline.svg body doesn't blow the structured-event size limit.
                _logger.LogInformation(
                    "Issuing image call via {Provider}/{Model} (promptLen={Len}, promptHead=\"{Head}\")",
                    selectedModel.Provider, selectedModel.Model, request.Prompt.Length,
                    request.Prompt.Length <= 160 ? request.Prompt : request.Prompt[..160] + "…");

                // The selection metric is recorded before the call, so a failed call still counts
                // as a selection.
                ProviderRoutingMetricsService.RecordSelection(selectedModel);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Produces the SHA-256 of the UTF-8 prompt as 64 uppercase hex characters, of
                // which the first 32 form the derived operation id.
                string promptHash = Convert.ToHexString(SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(request.Prompt)));
                // A caller-supplied prepaid reservation id wins. Otherwise the id is derived from
                // the function name and the prompt hash, so the same prompt always derives the
                // same id.
                string paidOperationId = options?.PrepaidMissionBudgetReservationOperationId
                    ?? $"image-{ModelScoutFunctionCatalog.ImageGeneration}-{promptHash[..32]}";
                // Small-edge tier routes carry no price quote. This means the exact-id rule below
                // and the priced-acceptance checks do not apply to them.
                LlmImagePriceQuote? priceQuote = tier == ModelScoutTier.SmallEdge
                    ? null : selectedModel.ImagePriceQuote;
                // The id must be non-blank, at most 256 characters and free of control characters.
                // When a quote exists the id must also equal the derived one, so a differing
                // prepaid id throws even if well-formed. The finally still releases the
                // reservation.
                if (string.IsNullOrWhiteSpace(paidOperationId) || paidOperationId.Length > 256 || paidOperationId.Any(char.IsControl)
                    || (priceQuote is not null && paidOperationId != $"image-{ModelScoutFunctionCatalog.ImageGeneration}-{promptHash[..32]}"))
                    throw new MissionBudgetExceededException("The image operation id must be a bounded, one-line, exact-request identifier of at most 256 characters.");
                // Cheap per-attempt hint: lets the ledger release
                // the unused reservation portion back to the child cap +
                // global pool the moment this call finishes, rather than
                // holding it for the whole mission.
                var attemptEstimate = new SydeTor.Abstractions.Budgets.TaskCostEstimate(
                    PromptTokens: FunctionTypeProfiles.TokenEstimator?.Invoke(request.Prompt) ?? 0,
                    CompletionTokens: 0, CostUsd: null,
                    Confidence: SydeTor.Abstractions.Budgets.CostConfidence.Unknown,
                    Source: "image.router.attempt");
                // Both ambient slots are read further down the physical call path.
                // ClaimPreReservedImageBudgetAsync, for example, takes its budget from
                // PhysicalInvocationSlot. Both are cleared in the finally.
                AttemptEstimateSlot.Value = attemptEstimate;
                PhysicalInvocationSlot.Value = new PhysicalInvocation
                {
                    Budget = options?.MissionBudget, OperationId = paidOperationId,
                    Estimate = attemptEstimate, PriceQuote = priceQuote
                };
                // No automatic retry and no re-entrant model selection here:
                // generated artwork is not idempotent and selection belongs
                // above the physical call. Preserve one operator-supplied
                // numeric seed if the chosen provider accepts it; otherwise
                // fail closed instead of requesting undisclosed variations.
                LlmImageResult result;
                // Any exception from the provider becomes a failed result, so the failure
                // recording below always runs instead of the exception escaping.
                try
                {
                    result = await _imageProvider.GenerateImageAsync(request, selectedModel);
                }
                catch (Exception exception)
                {
                    result = new LlmImageResult
                    {
                        Success = false,
                        Provider = selectedModel.Provider,
                        Model = selectedModel.Model,
                        ErrorMessage = exception.Message
                    };
                }
                // A success that reports a cost is accepted only with a mission budget and a quote
                // on both the selection and this call.
                if (result.Success && result.CostUsd is not null)
                {
                    if (options?.MissionBudget is null || selectedModel.ImagePriceQuote is null
                        || priceQuote is null)
                        throw new MissionBudgetExceededException("A priced image call needs its mission reservation and bounded quote again immediately before acceptance.");
                    // The ledger is reread with CancellationToken.None so acceptance is not
                    // skipped by caller cancellation. SingleOrDefault throws if two reservations
                    // share this operation id.
                    MissionBudgetSnapshot? latestMissionBudget = await options.MissionBudget.Ledger.ReadAsync(
                        options.MissionBudget.ProfileId, options.MissionBudget.Reference, CancellationToken.None)
                        .ConfigureAwait(false);
                    MissionBudgetReservation? reservation = latestMissionBudget?.Reservations.SingleOrDefault(item =>
                        item.OperationId == paidOperationId);
                    // The fresh snapshot must belong to the same profile and reference and list
                    // this mission as a member. The reservation must belong to this mission, be
                    // Dispatched, have a positive cost that covers the quote's upper bound,
                    // and carry the quote's price version.
                    if (latestMissionBudget is null
                        || latestMissionBudget.ProfileId != options.MissionBudget.ProfileId
                        || latestMissionBudget.Reference != options.MissionBudget.Reference
                        || !latestMissionBudget.Members.Contains(options.MissionBudget.MissionId)
                        || reservation is null
                        || reservation.MissionId != options.MissionBudget.MissionId
                        || reservation.State != MissionBudgetReservationState.Dispatched
                        || reservation.Estimate.CostUsd is not > 0m
                        || reservation.Estimate.CostUsd < priceQuote.UpperBoundUsd
                        || reservation.PriceVersion != priceQuote.PriceVersion)
                    {
                        throw new MissionBudgetExceededException("The exact durable image reservation is not dispatched, funded and owned by this mission.");
                    }
                    // Records the exact provider-reported cost. A zero cost consumes no quota,
                    // while any other cost records one unit with the cost rounded to 8 decimals,
                    // for example 0.040000004 becomes 0.04.
                    ProviderUsageRecorder.Record(selectedModel.Provider, selectedModel.Model, request.Prompt.Length,
                        0, new TaskCostEstimate((int)ImageGenerationCostEstimator.CountRequestTokens(request.Prompt), 0,
                            result.CostUsd, CostConfidence.Exact, "provider-usage", options.MissionBudget.ProfileId),
                        result.CostUsd is 0m ? QuotaConsumption.Zero
                            : new QuotaConsumption(0, 0, 1, Math.Round(result.CostUsd.Value, 8)));
                }
                // Success counts only with a non-blank image URI. A success without one falls
                // through to the failure path at the end.
                if (result.Success && !string.IsNullOrWhiteSpace(result.ImageUri))
                {
                    await _credentialProvider.RecordReliabilityOutcomeAsync(selectedModel.Provider,
                        CredentialReliabilityOutcome.Success, CancellationToken.None).ConfigureAwait(false);
                    await _quota.RecordSuccessAsync(selectedModel.Provider, CancellationToken.None).ConfigureAwait(false);
                    // The duration is set from the router's stopwatch, overriding whatever the
                    // provider reported, before the result is stored in performance memory.
                    result.Duration = sw.Elapsed;
                    ModelOperationGovernor.RecordSuccess(selectedModel.Provider, selectedModel.Model, LlmCallContext.Interactive);
                    ModelPerformanceMemoryStore.Record(request.Prompt, selectedModel.Provider, selectedModel.Model,
                        ModelScoutFunctionCatalog.ImageGeneration, LlmCallContext.Interactive, FromImageResponse(result));
                    return result;
                }
                // A failed result is recorded with both the configuration runtime and the
                // governor. Its duration falls back to the stopwatch when the provider gave none.
                if (!result.Success)
                {
                    var recorded = ResilientProviderConfigurationRuntime.Current.RecordFailure(
                        selectedModel.Provider, options?.RouteProvenance, LlmCallContext.Interactive,
                        options?.InteractiveSenseRetry is true);
                    var scope = ModelOperationGovernor.RecordFailure(
                        selectedModel.Provider, selectedModel.Model, LlmCallContext.Interactive);
                    await _credentialProvider.RecordReliabilityOutcomeAsync(selectedModel.Provider,
                        ClassifyProviderFailure(result.ErrorMessage), CancellationToken.None).ConfigureAwait(false);
                    await _quota.RecordFailureAsync(selectedModel.Provider, ClassifyProviderFailure(result.ErrorMessage),
                        result.Duration ?? sw.Elapsed, CancellationToken.None).ConfigureAwait(false);
                    ModelPerformanceMemoryStore.Record(request.Prompt, selectedModel.Provider, selectedModel.Model,
                        ModelScoutFunctionCatalog.ImageGeneration, LlmCallContext.Interactive,
                        result.ErrorMessage, result.Duration ?? sw.Elapsed);
                    // The governor's scope is preferred. The configuration runtime's scope and
                    // expiry are used only when the governor reports no scope or no expiry.
                    return result with
                    {
                        ResilienceScope = scope.scope == RequestResilienceScope.None ? recorded.Scope : scope.scope,
                        ResilienceUntilUtc = scope.until ?? recorded.Until
                    };
                }
                // A success without a URI is treated as a provider failure and classified from
                // this synthetic message.
                var missing = new Exception("The image provider returned success without an image URI.");
                ProviderProbeService.RecordFailure(selectedModel.Provider);
                await _credentialProvider.RecordReliabilityOutcomeAsync(selectedModel.Provider,
                    ClassifyProviderFailure(missing.Message), CancellationToken.None).ConfigureAwait(false);
                await _quota.RecordFailureAsync(selectedModel.Provider, ClassifyProviderFailure(missing.Message), sw.Elapsed, CancellationToken.None).ConfigureAwait(false);
                var resilience = ModelOperationGovernor.RecordFailure(
                    selectedModel.Provider, selectedModel.Model, LlmCallContext.Interactive);
                RequestResilienceScope recordedScope = resilience.scope;
                DateTime? recordedUntil = resilience.until;
                // Unlike the failed-result path, the configuration runtime records the failure
                // only when the governor returned no circuit scope.
                if (recordedScope == RequestResilienceScope.None)
                {
                    var recorded = ResilientProviderConfigurationRuntime.Current.RecordFailure(
                        selectedModel.Provider, options?.RouteProvenance, LlmCallContext.Interactive,
                        options?.InteractiveSenseRetry is true);
                    recordedScope = recorded.Scope;
                    recordedUntil = recorded.Until;
                }
                return new LlmImageResult
                {
                    Success = false,
                    Provider = selectedModel.Provider,
                    Model = selectedModel.Model,
                    Duration = sw.Elapsed,
                    ResilienceScope = recordedScope,
                    ResilienceUntilUtc = recordedUntil,
                    ErrorMessage = missing.Message
                };
            }
            finally
            {
                // Clearing both slots keeps later work on the same async flow from seeing this
                // call's budget or estimate. The reservation is then released only if it was taken
                // over above.
                AttemptEstimateSlot.Value = null;
                PhysicalInvocationSlot.Value = null;
                if (ownsSelectedExecutionReservation)
                {
                    processCapacity?.Dispose();
                    limiter!.Release();
                }
            }
        }

        /// <summary>
        /// Routes one embedding call through normal model selection. It rejects routes that lack an
        /// embedding API or fall outside the closed local guard, runs the synchronous provider
        /// embed off the caller's execution context, and records the outcome.
        /// </summary>
        public async Task<LlmEmbeddingResult> EmbedAsync(
            string text,
            string functionType,
            LlmRouterOptions? options = null)
        {
            // Assurance is enforced against the resolved profile before cloning, and the clone
            // keeps the changes below from reaching the caller's object.
            var context = FunctionTypeProfiles.Resolve(functionType);
            options = EnforceAssurance(functionType, context, options);
            options = options is null ? null : CloneRouterOptions(options);

            // Resolve the routing model before executing -- same path as LLM calls.
            string? preferredProvider = string.IsNullOrWhiteSpace(options?.OverrideProvider) ? null : options.OverrideProvider;
            // Blank override values are treated as absent, so selection does not receive an empty
            // preferred provider or model.
            string? preferredModel = string.IsNullOrWhiteSpace(options?.OverrideModel) ? null : options.OverrideModel;

            // The timeout is sized for background context, and the using keeps this lease, with
            // its token, alive for the entire method, including the provider call.
            var timeoutSeconds = GetModelTimeoutWithOverride(functionType, preferredProvider, preferredModel, options, LlmCallContext.Background);
            using var cts = OperationTimeout.Begin(timeoutSeconds, "embed", "model selection", TimeoutSource.Other);
            LlmModelSelection selectedModel = await SelectOptimalModelInternalAsync(functionType, text, options).ConfigureAwait(false);

            // Inadequate selections report blockers expanded for this function type and options
            // rather than the raw blocker list.
            if (!selectedModel.IsAdequate)
                return new LlmEmbeddingResult
                {
                    Success = false,
                    Provider = selectedModel.Provider,
                    Model = selectedModel.Model,
                    FunctionType = functionType,
                    ErrorMessage = string.Join(" ", ExplainSelectionBlockers(functionType, selectedModel, options))
                };

            var provider = GetProviderForSelection(selectedModel.Provider);
            var providerName = selectedModel.Provider;

            // The governor is asked in background context, which matches the contexts used for
            // recording success and failure later on.
            var allowed = ModelOperationGovernor.Evaluate(providerName, selectedModel.Model, LlmCallContext.Background,
                approximateLeaseExpiryUtc: selectedModel.LaneAdmissionExpiresAtUtc);
            if (!allowed.Success)
                return new LlmEmbeddingResult
                {
                    Success = false, Provider = providerName, Model = selectedModel.Model,
                    FunctionType = functionType, ErrorMessage = allowed.Reason
                };

            // A provider without an embedding API is refused even if selected. The ClaudeCode
            // transport gets its own message.
            if (!provider.SupportsEmbeddingApi)
                return new LlmEmbeddingResult
                {
                    Success = false,
                    Provider = providerName,
                    Model = selectedModel.Model,
                    FunctionType = functionType,
                    ErrorMessage = provider.Transport == ProviderTransport.ClaudeCode
                        ? "Anthropic has no stable embeddings API; configure a separate embedding provider."
                        : $"Provider '{providerName}' has no embedding API path; its chat models must not be selected as embedding models."
                };

            // Cap embed text at 4000 characters.
            var embedText = text.Length > 4000 ? text[..4000] : text;
            // embedText is already cut to its first 4000 characters, so a 5000-character text is
            // budgeted and sent as 4000. The full text is still what goes to memory and usage
            // records.
            ValidateProviderWorkBudget(provider.Name, embedText, TaskOutputEnvelope.MinimumOutputTokens);

            var minimumCapabilityScore = EffectiveMinimumCapabilityScore(options);
            // The capability guard uses the cost ceiling and the provider's vision handling,
            // defaulting to LocalOnly. It treats the route as vision work only when the selected
            // function is Vision.
            GuardDecision guard = RouteGuardPolicy.CreateCapabilityGuard(
                selectedModel.RequireMeasuredCapabilityScore,
                selectedModel.Context.Cost?.ResolveCeiling(),
                provider.VisionHandling ?? VisionPolicy.LocalOnly,
                minimumCapabilityScore,
                selectedModel.RequiredTier ?? ModelScoutTier.Unassessed,
                selectedModel.RequireCurrentFunctionEvidence ?? true,
                functionType, selectedModel.FunctionType == ModelScoutFunctionCatalog.Vision,
                provider.Name, selectedModel.Model);
            // A second guard validates the route as closed, local, schema-free, text-only and
            // tool-free, using the truncated text as the prompt.
            GuardDecision localEmbeddingGuard = RouteGuardPolicy.Validate(
                provider, selectedModel.Model, DateTime.UtcNow, authenticated: true, usesTools: false,
                prompt: embedText, policy: RouteGuardPolicy.LocalClosedWithoutSchema, textOnly: true);
            // Both guards must allow. The capability guard's rejection is reported first, then the
            // local guard's, then a generic message.
            if (!guard.Allowed || !localEmbeddingGuard.Allowed)
                return new LlmEmbeddingResult
                {
                    Success = false,
                    Provider = providerName,
                    Model = selectedModel.Model,
                    FunctionType = functionType,
                    ErrorMessage = guard.Rejection ?? localEmbeddingGuard.Rejection
                        ?? "The selected embedding route violates the closed local privacy and capability envelope."
                };

            // Options assurance wins over the profile default. The execution scope lives to the
            // end of the method and is settled by OperationObservability below.
            LlmAssuranceProfile assurance = options?.Assurance ?? FunctionTypeProfiles.GetAssuranceProfile(functionType);
            using var execution = BeginAssuredExecution(functionType, LlmCallContext.Interactive, assurance, 1, selectedModel, cts.Cancellation);

            // selectedModel.ApiKey comes through resolved; keep SetApiKey gated
            // on deliberately writable providers and announce the chosen model
            // so the consumer sees a per-call breadcrumb.
            ConfigureProviderExecution(provider, selectedModel.ApiKey, options);
            // A token ceiling is pushed only when one exists below int.MaxValue. A missing cost or
            // an unlimited ceiling pushes null.
            using var _embedAttemptScope = PhysicalInvocationScopes.PushEmbeddingDispatch(
                selectedModel.Context.Cost?.TotalTokenCeiling < int.MaxValue
                    ? selectedModel.Context.Cost.TotalTokenCeiling
                    : null);

            // The attempt is recorded before timing starts and before readiness is checked, so a
            // readiness failure still follows a recorded attempt.
            RecordModelAttempt(selectedModel, functionType, selectedModel.Model, cts.Cancellation);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var embeddingPromptTokens = FunctionTypeProfiles.TokenEstimator?.Invoke(embedText) ?? 0;
            try
            {
                // Readiness runs inside the try so that a failure here is recorded by the catch
                // like any provider error.
                EnsureModelReadyForExecution(provider, selectedModel.Model, functionType);
                // Local inference is synchronous — run on a background thread
                // with a clean ExecutionContext so an outer admission span
                // can't leak upward and mis-tag events.
                LlmEmbeddingResponse response = await Task.Run(() =>
                    ExecuteWithoutExecutionContext(() => provider.EmbedAsync(selectedModel.Model, embedText, cts.Token, selectedModel.ApiKey).GetAwaiter().GetResult())).ConfigureAwait(false);

                // Records success to every store once the result is built. It stops the stopwatch
                // first and returns without recording anything for transient or failed responses.
                // Its async calls are waited synchronously.
                void Completion()
                {
                    sw.Stop();

                    if (response.IsTransient || !response.Success)
                        return;

                    _credentialProvider.RecordReliabilityOutcomeAsync(providerName, CredentialReliabilityOutcome.Success, CancellationToken.None).GetAwaiter().GetResult();
                    _quota.RecordSuccessAsync(providerName, CancellationToken.None).GetAwaiter().GetResult();
                    _lane.RecordSuccess(providerName, selectedModel.Model, sw.Elapsed, functionType, 4);
                    RecordSuccess(providerName, selectedModel.Model);
                    ModelOperationGovernor.RecordSuccess(providerName, selectedModel.Model, LlmCallContext.Background);
                    ModelPerformanceMemoryStore.Record(
                        text,
                        providerName,
                        selectedModel.Model,
                        ModelScoutFunctionCatalog.Embedding,
                        LlmCallContext.Background,
                        true,
                        sw.Elapsed);
                    ProviderUsageRecorder.Record(
                        providerName,
                        selectedModel.Model,
                        text.Length,
                        4,
                        new SydeTor.Abstractions.Budgets.TaskCostEstimate(
                            PromptTokens: 0,
                            CompletionTokens: 0,
                            CostUsd: 0m,
                            Confidence: SydeTor.Abstractions.Budgets.CostConfidence.Exact,
                            Source: "router.embed"));
                }

                // Every transient embedding result returns before Completion.
                if (response.IsTransient)
                {
                    // A transient result is settled and returned as unsuccessful while still
                    // carrying the vector, token count and cost the provider gave.
                    OperationObservability.Settle(execution, sw.Elapsed, response.Success, response.Success ? null : response.ErrorMessage, response.IsTransient);
                    return new LlmEmbeddingResult
                    {
                        Success = false,
                        Transient = response.IsTransient,
                        Provider = providerName,
                        Model = selectedModel.Model,
                        FunctionType = functionType,
                        Vector = response.Vector,
                        TokenCount = response.TokenCount,
                        EstimatedCost = response.EstimatedCost,
                        Duration = sw.Elapsed,
                        ErrorMessage = response.ErrorMessage
                    };
                }

                // A non-transient result takes its provider and model from the response rather
                // than from the selection.
                OperationObservability.Settle(execution, sw.Elapsed, response.Success, response.Success ? null : response.ErrorMessage, response.IsTransient);
                LlmEmbeddingResult embeddingResult = new()
                {
                    Success = response.Success,
                    Vector = response.Vector,
                    Provider = response.Provider,
                    Model = response.Model,
                    FunctionType = functionType,
                    TokenCount = response.TokenCount,
                    EstimatedCost = response.EstimatedCost,
                    Duration = sw.Elapsed,
                    ErrorMessage = response.ErrorMessage
                };
                // An exception while recording success does not discard the built result. It is
                // handed to PostResultFailure with pre-result handling allowed.
                try
                { Completion(); }
                catch (Exception exception)
                { return PostResultFailure(embeddingResult, "embed", exception, allowPreResult: true); }
                return embeddingResult;
            }
            catch (Exception ex)
            {
                // The stopwatch is stopped again here because the exception may come before
                // Completion ever runs.
                sw.Stop();
                // Internal callouts return a plain failure and skip every reliability, quota and
                // memory record.
                if (InternalCallout.IsInternal)
                    return new LlmEmbeddingResult { Success = false, Provider = selectedModel?.Provider ?? "unknown", Model = selectedModel?.Model ?? "unknown", FunctionType = functionType, Duration = sw.Elapsed, ErrorMessage = ex.Message };

                // The error message is classified separately for credential reliability and for
                // quota, and the same elapsed time is used in every failure record.
                await _credentialProvider.RecordReliabilityOutcomeAsync(providerName, ClassifyProviderFailure(ex.Message), CancellationToken.None).ConfigureAwait(false);
                await _quota.RecordFailureAsync(providerName, ClassifyProviderFailure(ex.Message), sw.Elapsed, CancellationToken.None).ConfigureAwait(false);
                _lane.RecordFailure(providerName, selectedModel.Model, sw.Elapsed, ex.Message, functionType, 4);
                await RecordFailureAsync(functionType, LlmCallContext.Background, options?.RouteProvenance, selectedModel, ex.Message, cts.Cancellation).ConfigureAwait(false);
                ModelPerformanceMemoryStore.Record(
                    text,
                    selectedModel.Provider,
                    selectedModel.Model,
                    ModelScoutFunctionCatalog.Embedding,
                    LlmCallContext.Background,
                    ex.Message,
                    sw.Elapsed);

                // Usage is still recorded at zero cost, but with Uncertain confidence so it
                // differs from the exact zero recorded on success.
                ProviderUsageRecorder.Record(
                    providerName,
                    selectedModel.Model,
                    text.Length,
                    4,
                    new SydeTor.Abstractions.Budgets.TaskCostEstimate(
                        PromptTokens: 0,
                        CompletionTokens: 0,
                        CostUsd: 0m,
                        Confidence: SydeTor.Abstractions.Budgets.CostConfidence.Uncertain,
                        Source: "router.embed.exception"));

                return new LlmEmbeddingResult
                {
                    Success = false,
                    Provider = selectedModel.Provider,
                    Model = selectedModel.Model,
                    FunctionType = functionType,
                    Duration = sw.Elapsed,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Checks that an ambient pre-reserved image handoff matches this exact request and
        /// mission, then claims it once for the physical call. It does nothing when no handoff
        /// scope exists, and throws on any mismatch, stale quote, unfunded reservation or second
        /// claim.
        /// </summary>
        private static async Task ClaimPreReservedImageBudgetAsync(
            LlmModelSelection selection,
            LlmImageGenerationRequest request)
        {
            ImagePreReservedBudgetContext? handoff = ImagePreReservedBudgetScope.Current;
            if (handoff is null)
            {
                return;
            }

            // The budget comes from the invocation slot set by GenerateImageAsync, so outside that
            // call the budget is null and any handoff is rejected.
            PhysicalInvocation? invocation = PhysicalInvocationSlot.Value;
            MissionBudgetExecutionContext? budget = invocation?.Budget;
            // The ledger must be the same instance by reference, and profile, mission and
            // reference must all match. Provider is compared ignoring case, while model and aspect
            // ratio must match exactly. The handoff's prompt hash must equal the lowercase hex
            // SHA-256 of the UTF-8 prompt.
            if (budget is null
                || !ReferenceEquals(budget.Ledger, handoff.Owner.Ledger)
                || budget.ProfileId != handoff.Owner.ProfileId
                || budget.MissionId != handoff.Owner.MissionId
                || budget.Reference != handoff.Owner.Reference
                || !string.Equals(handoff.Provider, selection.Provider, StringComparison.OrdinalIgnoreCase)
                || handoff.Model != selection.Model
                || handoff.AspectRatio != request.AspectRatio
                || handoff.OperationId.Length is < 1 or > 256
                || handoff.PromptSha256 != Convert.ToHexString(SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(request.Prompt))).ToLowerInvariant())
            {
                throw new MissionBudgetExceededException("The pre-reserved image authority does not match this exact request and mission.");
            }

            LlmImagePriceQuote quote = handoff.PriceQuote;
            // The quote must name the selected provider and model, have a nonnegative upper bound
            // and a 64-character price version, and be observed no more than 10 minutes ago. A
            // quote from 11 minutes ago fails, and so does one timestamped in the future, whose
            // age is negative.
            TimeSpan quoteAge = DateTime.UtcNow - quote.ObservedAtUtc;
            if (!string.Equals(quote.Provider, selection.Provider, StringComparison.OrdinalIgnoreCase)
                || quote.Model != selection.Model
                || quote.UpperBoundUsd < 0m
                || quoteAge < TimeSpan.Zero
                || quoteAge > TimeSpan.FromMinutes(10)
                || quote.PriceVersion.Length != 64)
            {
                throw new MissionBudgetExceededException("The pre-reserved image price quote is missing, stale or foreign.");
            }

            // The ledger is reread without cancellation so the check uses current durable state.
            MissionBudgetSnapshot? snapshot = await budget.Ledger.ReadAsync(
                budget.ProfileId, budget.Reference, CancellationToken.None).ConfigureAwait(false);
            MissionBudgetReservation? reservation = snapshot?.Reservations.SingleOrDefault(item =>
                item.OperationId == handoff.OperationId);
            // The reservation must cover at least the quote's upper bound. With an upper bound of
            // 0.04, a reservation of 0.05 passes and one of 0.03 fails. It must also be
            // Dispatched, belong to this mission and carry the quote's price version.
            if (snapshot is null
                || snapshot.ProfileId != budget.ProfileId
                || snapshot.Reference != budget.Reference
                || !snapshot.Members.Contains(budget.MissionId)
                || reservation is null
                || reservation.MissionId != budget.MissionId
                || reservation.State != MissionBudgetReservationState.Dispatched
                || reservation.Estimate.CostUsd is not > 0m
                || reservation.Estimate.CostUsd < quote.UpperBoundUsd
                || reservation.PriceVersion != quote.PriceVersion)
            {
                throw new MissionBudgetExceededException("The exact durable image reservation is not dispatched, funded and owned by this mission.");
            }

            // The claim succeeds only once per handoff, so replaying the same handoff throws
            // instead of spending twice.
            if (!handoff.TryClaimForPhysicalCall())
            {
                throw new MissionBudgetExceededException("The image budget handoff was already used; no automatic replay is allowed.");
            }

            // invocation is non-null here because the budget check above came from it. The attempt
            // is marked reserved and dispatched under the handoff's operation id.
            invocation!.Attempt = new PhysicalAttempt
            {
                Reserved = true,
                Dispatched = true,
                ExternalImageOperationId = handoff.OperationId
            };
        }
    }
}
