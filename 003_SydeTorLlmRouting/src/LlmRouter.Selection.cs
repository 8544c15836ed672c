/*
 * The router's selection helpers the other parts of LlmRouter call. SelectOptimalModelCoreAsync
 * picks the route in a fixed order: an explicit override (provider and model), the function's
 * stored preference, the lane selector when the host supplies a model catalog and an inventory,
 * Model Scout through the routing governor, and last the default model of the first enabled
 * provider in settings, or with none a model the local Ollama server lists (for an embedding
 * function, the default embedding model of the first local provider that embeds). Nothing there
 * blocks the call. The hard-requirement check rejects a route
 * only on what is known about it, so an unknown capability does not stop a call. Model Scout
 * candidates are executable only when their provider is connected, the route can run the
 * function, is not cooling down (unless rate-limited fallback is allowed) and meets the capability
 * envelope.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Catalog;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Execution;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

public partial class LlmRouter
{
    /// <summary>The reason GetRouteRequirementIssueAsync gives for a local model that is not installed.</summary>
    private const string ModelNotInstalledIssue = "The selected model is not installed on this device.";

    /// <summary>The exception Data key that names a lane routing failure kind.</summary>
    public const string LaneFailureKindExceptionDataKey = "LaneFailureKind";

    /// <summary>
    /// Audit evidence is written with web defaults (camelCase names), enums as their names rather
    /// than numbers, and null properties left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions RoutingAuditJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Lenient reader settings: trailing commas are accepted, JSON comments are skipped, and enums
    /// may be given by name.
    /// </summary>
    private static readonly JsonSerializerOptions LlmJsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Builds a route from the first source that applies: an explicit override, the stored
    /// preference, then automatic selection. It then clears fallbacks if the caller disabled them
    /// and stamps the canonical function type and context.
    /// </summary>
    private async Task<LlmModelSelection> SelectOptimalModelCoreAsync(
        string functionType,
        string prompt,
        LlmRouterOptions? options,
        bool requiresVision,
        RoutingSelectionTrace trace)
    {
        // Options left unset resolve as Unspecified, so a null options object still yields the
        // function's own profile context.
        var context = FunctionTypeProfiles.Resolve(
            functionType,
            options?.Interactivity ?? LlmInteractivity.Unspecified,
            options?.PrivacyClass ?? LlmPrivacyClass.Unspecified,
            options?.Urgency ?? LlmUrgency.Unspecified,
            options?.Workload ?? LlmWorkloadKind.Unspecified);
        // This preference is read independently of the audit snapshot and decides the override
        // fallbacks and the stored-preference branch.
        var preference = await _settingsProvider.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false);
        LlmModelSelection? selection;
        // Both provider and model must be non-blank. A provider-only override falls through to the
        // automatic branch, where it constrains the settings default.
        if (!string.IsNullOrWhiteSpace(options?.OverrideProvider) && !string.IsNullOrWhiteSpace(options.OverrideModel))
        {
            // Trimmed and mapped to the registry's spelling, so " openai " and "OpenAI" both
            // resolve to one registered name when it exists.
            var provider = ResolveRegisteredProviderName(options.OverrideProvider.Trim());
            // An unregistered override provider fails at once with a model-request error instead
            // of falling back to another route.
            if (!_providerRegistry.HasProvider(provider))
                throw new LlmModelRequestUnavailableException($"The requested provider '{options.OverrideProvider}' is not available.");
            // Even an explicit override inherits the stored preference's fallback route, unless
            // DisableFallback later clears it.
            selection = new LlmModelSelection
            {
                Provider = provider,
                Model = options.OverrideModel.Trim(),
                Reason = $"Explicit {options.OverrideProvenance} override",
                IsUserPinned = options.OverrideProvenance == LlmOverrideProvenance.User,
                FallbackProvider = preference?.FallbackProvider is { Length: > 0 } fallbackProvider ? ResolveRegisteredProviderName(fallbackProvider) : null,
                FallbackModel = preference?.FallbackModel is { Length: > 0 } fallbackModel ? fallbackModel : null
            };
        }
        else if (string.IsNullOrWhiteSpace(options?.OverrideProvider)
                 && preference is { IsEnabled: true, PreferredProvider.Length: > 0, PreferredModel.Length: > 0 })
        {
            // The preference is used only when no override provider is set and it is enabled with
            // both a provider and a model.
            selection = FromPreference(functionType, preference);
        }
        else
        {
            // The lane selector runs only when lane inventory is available and the catalog
            // provider has a current catalog; otherwise the Model Scout resolution path is used.
            selection = _laneInventoryAvailable && _modelCatalogProvider?.Current is not null
                ? await SelectModelAsync(functionType, options, context, requiresVision).ConfigureAwait(false)
                : await ResolveModelSelectionAsync(functionType, context, preference, prompt, options, requiresVision, trace).ConfigureAwait(false);
            // If automatic selection yields nothing, the settings default is tried, limited to a
            // provider-only override when one was given; with no default either, selection is
            // blocked.
            selection ??= await SettingsDefaultSelectionAsync(functionType, options?.OverrideProvider).ConfigureAwait(false)
                ?? throw new LlmRouteSelectionBlockedException(
                    $"No model is set up for '{functionType}'. Choose a provider and model in Settings.");
        }

        // Applied after every branch, so a disabled fallback removes fallbacks from overrides,
        // preferences and automatic picks alike.
        if (options?.DisableFallback == true)
            selection = selection with { FallbackProvider = null, FallbackModel = null };
        // A context already chosen by the selector is kept; the profile context fills it only when
        // the selection has none.
        return selection with { FunctionType = functionType, Context = selection.Context ?? context };
    }

    /// <summary>
    /// The null-forgiving reads are backed by the caller's length checks, and blank fallback fields
    /// become null.
    /// </summary>
    private static LlmModelSelection FromPreference(string functionType, LlmFunctionPreference preference) => new()
    {
        Provider = preference.PreferredProvider!,
        Model = preference.PreferredModel!,
        FunctionType = functionType,
        Reason = "Stored preference",
        IsUserPinned = LlmPreferenceAuthors.IsUserPinned(preference.PinnedByUserAt),
        FallbackProvider = string.IsNullOrWhiteSpace(preference.FallbackProvider) ? null : preference.FallbackProvider,
        FallbackModel = string.IsNullOrWhiteSpace(preference.FallbackModel) ? null : preference.FallbackModel
    };

    /// <summary>
    /// The default model of the first enabled provider in settings that is connected, lowest
    /// priority first, optionally only the named provider; with none, the first model the
    /// registered local Ollama server lists. An embedding function instead takes the default
    /// embedding model of the first local provider that embeds.
    /// </summary>
    private async Task<LlmModelSelection?> SettingsDefaultSelectionAsync(string functionType, string? onlyProvider)
    {
        // An override provider given without a model arrives here and becomes the only provider
        // considered. Blank means no constraint.
        var constraint = string.IsNullOrWhiteSpace(onlyProvider) ? null : ResolveRegisteredProviderName(onlyProvider.Trim());
        // Embedding functions never use the chat default model; they need a local provider that
        // declares a default embedding model.
        if (ModelScoutFunctionCatalog.IsEmbedding(functionType))
        {
            // The first provider in registry order that is local, matches the constraint and has a
            // non-blank embedding default wins.
            var embedder = _providerRegistry.GetEmbeddingCapableProviders()
                .Where(p => constraint is null || string.Equals(p.ProviderName, constraint, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(p => IsRegisteredLocalProvider(p.ProviderName) && !string.IsNullOrWhiteSpace(p.DefaultEmbeddingModel));
            // Null here lets the caller throw its blocked-route error rather than run an embedding
            // on a chat model.
            return embedder is null ? null : new LlmModelSelection
            {
                Provider = embedder.ProviderName,
                Model = embedder.DefaultEmbeddingModel,
                Reason = "Default embedding model of the first local provider",
                IsDefault = true
            };
        }

        // A provider qualifies only if it is enabled, not disabled by its health check, has a
        // default model and is registered. OrderBy is stable, so equal priorities keep settings
        // order.
        var configured = (await _settingsProvider.GetAllProviderSettingsAsync().ConfigureAwait(false))
            .Where(p => p.IsEnabled && !p.DisabledByHealthCheck && !string.IsNullOrWhiteSpace(p.DefaultModel)
                        && _providerRegistry.HasProvider(p.ProviderName)
                        && (constraint is null || string.Equals(p.ProviderName, constraint, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Priority)
            .FirstOrDefault();
        // With no qualifying settings entry, the local Ollama server is the last automatic source.
        if (configured is null)
        {
            // Null when no provider is registered under the local daemon name.
            var ollama = _providerRegistry.GetProvider(OllamaProviderFamily.LocalDaemonName);
            // A constraint naming a different provider skips the server entirely. The model list
            // is queried only when the server may serve the request.
            var listed = ollama is null || (constraint is not null && !string.Equals(constraint, ollama.ProviderName, StringComparison.OrdinalIgnoreCase))
                ? null
                : (await ollama.GetAvailableModelsAsync().ConfigureAwait(false)).FirstOrDefault();
            // An empty model list gives null, which the caller turns into the blocked-route error.
            return listed is null ? null : new LlmModelSelection
            {
                Provider = ollama!.ProviderName,
                Model = listed,
                Reason = "Default model of the local Ollama server",
                IsDefault = true
            };
        }

        // The null-forgiving read is backed by the filter, which keeps only entries with a
        // non-blank default model.
        return new LlmModelSelection
        {
            Provider = configured.ProviderName,
            Model = configured.DefaultModel!,
            Reason = "Default model of the first enabled provider",
            IsDefault = true
        };
    }

    /// <summary>The registered spelling of a provider name, or the trimmed name when none is registered.</summary>
    private string ResolveRegisteredProviderName(string? provider)
    {
        // A null name becomes empty, so the lookup still runs and returns an empty string when
        // nothing matches.
        var name = (provider ?? string.Empty).Trim();
        return _providerRegistry.GetProvider(name)?.ProviderName ?? name;
    }

    /// <summary>
    /// Blank input becomes "default"; "  Summarize " becomes "summarize". Lookups, preferences and
    /// audits therefore share one spelling.
    /// </summary>
    private static string CanonicalizeRoutingFunctionType(string functionType)
        => string.IsNullOrWhiteSpace(functionType) ? "default" : functionType.Trim().ToLowerInvariant();

    /// <summary>
    /// Callers mutate the result, so a caller's options object is never changed; null options yield
    /// fresh defaults.
    /// </summary>
    private static LlmRouterOptions CloneRouterOptions(LlmRouterOptions? options) => options?.Clone() ?? new LlmRouterOptions();

    /// <summary>
    /// Same clone-or-create rule as the helper above, used by the tool-use entry point.
    /// </summary>
    private static LlmRouterOptions CloneOrCreate(LlmRouterOptions? options) => options?.Clone() ?? new LlmRouterOptions();

    /// <summary>Options that send one typed-JSON repair attempt to exactly this candidate route.</summary>
    private static LlmRouterOptions CloneForJsonRepair(LlmRouterOptions? options, LlmModelSelection candidate)
    {
        // The clone keeps every other caller setting, such as tool-use and vision requirements.
        var clone = CloneRouterOptions(options);
        // Provider and model become an override, so the core selector takes its explicit-override
        // branch for this exact candidate.
        clone.OverrideProvider = candidate.Provider;
        clone.OverrideModel = candidate.Model;
        // Marked as self-heal rather than user, so the override does not count as a user pin.
        clone.OverrideProvenance = LlmOverrideProvenance.SelfHeal;
        // Together with the core selector's fallback clearing, this keeps the repair on this one
        // route.
        clone.DisableFallback = true;
        // With no model request, the model-request route check returns at once and cannot reject
        // the repair candidate.
        clone.ModelRequest = null;
        return clone;
    }

    /// <summary>
    /// Only the two research provenances qualify; a null options object is not a research request.
    /// </summary>
    private static bool IsScoutResearchRequest(LlmRouterOptions? options)
        => options?.OverrideProvenance is LlmOverrideProvenance.AutomatedLearningResearch or LlmOverrideProvenance.DeveloperDefaultResearch;

    /// <summary>
    /// Null means no floor, so either value wins alone; otherwise the higher one does. For example,
    /// 60 and 75 give 75.
    /// </summary>
    private static decimal? StrongerCapabilityFloor(decimal? first, decimal? second)
        => first is null ? second : second is null ? first : Math.Max(first.Value, second.Value);

    /// <summary>
    /// Strength follows the enum's integer order, so the member with the larger underlying value
    /// wins.
    /// </summary>
    private static ModelScoutTier? StrongerRequiredTier(ModelScoutTier? first, ModelScoutTier? second)
        => first is null ? second : second is null ? first : (ModelScoutTier)Math.Max((int)first.Value, (int)second.Value);

    /// <summary>The caller's floor, raised to the floor of the tier the caller requires.</summary>
    private static decimal? EffectiveMinimumCapabilityScore(LlmRouterOptions? options)
    {
        // With no required tier, Unassessed is used for the floor lookup.
        var tierFloor = ModelScoutCapabilityEnvelope.TierFloor(options?.RequiredTier ?? ModelScoutTier.Unassessed);
        // A tier floor of zero counts as no floor. For example, a caller floor of 50 with a tier
        // floor of 70 gives 70.
        return StrongerCapabilityFloor(options?.MinimumCapabilityScore, tierFloor > 0m ? tierFloor : null);
    }

    /// <summary>
    /// A configured estimator takes precedence. Otherwise it rounds up at four characters per
    /// token: a 10-character prompt gives (10 + 3) / 4 = 3, and an empty prompt gives 0.
    /// </summary>
    private static int EstimatePromptTokens(string? prompt)
        => string.IsNullOrEmpty(prompt) ? 0 : FunctionTypeProfiles.TokenEstimator?.Invoke(prompt) ?? (prompt.Length + 3) / 4;

    /// <summary>The output the caller allows, or 500 tokens when it sets no limit.</summary>
    private static int ResolveEstimatedOutputTokens(LlmRouterOptions? options)
        => options?.GenerationParameters?.MaxOutputTokens ?? options?.MaxTokens ?? 500;

    /// <summary>
    /// The generation parameters' reasoning mode wins unless it is ProviderDefault; then the model
    /// request's mode is used, and with neither it is ProviderDefault.
    /// </summary>
    private static string? ResolveRequestedReasoningEffort(LlmRouterOptions? options)
    {
        // ProviderDefault in the generation parameters does not hide the model request's explicit
        // mode.
        var mode = options?.GenerationParameters?.Reasoning is { } reasoning && reasoning != LlmReasoningMode.ProviderDefault
            ? reasoning
            : options?.ModelRequest?.Reasoning ?? LlmReasoningMode.ProviderDefault;
        // ProviderDefault gives null, meaning no effort is requested. Disabled maps to "none",
        // XHigh to "xhigh", and any other member to its lowercased name.
        return mode switch
        {
            LlmReasoningMode.ProviderDefault => null,
            LlmReasoningMode.Disabled => "none",
            LlmReasoningMode.XHigh => "xhigh",
            _ => mode.ToString().ToLowerInvariant()
        };
    }

    /// <summary>The last route that answered this function in this session, whose prompt cache may still be warm.</summary>
    private ModelScoutWarmRoute? ResolveWarmRoute(string functionType, LlmRouterOptions? options)
        => _warmRoutes.TryGetValue(WarmRouteKey(functionType, options?.SessionId), out var route)
           && route.WarmedAtUtc is { } warmed && DateTimeOffset.UtcNow - warmed < TimeSpan.FromMinutes(5)
            ? route
            : null;

    /// <summary>
    /// Replaces any earlier route for the same function and session and restarts the freshness
    /// clock that the five-minute lookup checks.
    /// </summary>
    private void RememberWarmRoute(string functionType, LlmRouterOptions? options, string provider, string model, int inputTokens)
        => _warmRoutes[WarmRouteKey(functionType, options?.SessionId)] = new ModelScoutWarmRoute(provider, model, inputTokens, DateTimeOffset.UtcNow);

    /// <summary>
    /// The control character separates the parts so function and session values cannot run
    /// together; a null session contributes an empty string.
    /// </summary>
    private static string WarmRouteKey(string functionType, string? sessionId) => $"{functionType}\u001f{sessionId}";

    /// <summary>
    /// Progress goes only to the debug log, tagged with the session so concurrent checks can be
    /// told apart.
    /// </summary>
    private Action<ModelScoutProgress, int?> GetModelCheckProgress(LlmRouterOptions? options)
        => (progress, percent) => _logger.LogDebug("Model check {Progress} {Percent}% (session {SessionId})", progress, percent, options?.SessionId);

    /// <summary>
    /// Only functions whose assurance profile is Critical demand strict current evidence.
    /// </summary>
    private static bool RequiresStrictCurrentFunctionEvidence(string functionType)
        => FunctionTypeProfiles.GetAssuranceProfile(functionType) == LlmAssuranceProfile.Critical;

    /// <summary>
    /// Null hashes like an empty string. The result is the SHA-256 of the UTF-8 bytes as 64
    /// lowercase hex characters.
    /// </summary>
    private static string ComputeHash(string? text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();

    /// <summary>
    /// Providers compare case-insensitively. Ollama-family models use tag equality; other models
    /// compare trimmed and case-insensitively, so "GPT-X " equals "gpt-x".
    /// </summary>
    private static bool IsExactRouteIdentity(string provider, string model, string otherProvider, string otherModel)
        => string.Equals(provider, otherProvider, StringComparison.OrdinalIgnoreCase)
           && (OllamaProviderFamily.IsOllamaFamily(provider)
               ? OllamaProviderFamily.ModelTagEquals(model, otherModel)
               : string.Equals(model?.Trim(), otherModel?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching on the canonical catalog name lets differently named members of the Ollama family
    /// count as one provider.
    /// </summary>
    private static bool MemberMatchesProvider(LaneAvailableModel member, string provider)
        => string.Equals(member.Provider, provider, StringComparison.OrdinalIgnoreCase)
           || string.Equals(OllamaProviderFamily.CanonicalCatalogName(member.Provider), OllamaProviderFamily.CanonicalCatalogName(provider), StringComparison.OrdinalIgnoreCase);

    /// <summary>A whole-provider route names no model, so it stands for every model of its provider.</summary>
    private static bool IsWholeProviderRoute(LaneRouteCandidate route, LaneRouteCandidate other)
        => (string.IsNullOrWhiteSpace(route.Model) || route.Model == "*")
           && string.Equals(route.Provider, other.Provider, StringComparison.OrdinalIgnoreCase);

    /// <summary>The catalog tier's capability score on the 0-100 scale.</summary>
    private static decimal ScoreForTier(LlmModelTier tier) => tier switch
    {
        LlmModelTier.Frontier => 90m,
        LlmModelTier.Balanced => 70m,
        LlmModelTier.Economy => 50m,
        _ => 40m
    };

    /// <summary>
    /// Catalog tiers map one-to-one; any other tier becomes SmallEdge, just as the score above
    /// falls to 40.
    /// </summary>
    private static ModelScoutTier ToModelScoutTier(LlmModelTier tier) => tier switch
    {
        LlmModelTier.Frontier => ModelScoutTier.Frontier,
        LlmModelTier.Balanced => ModelScoutTier.Balanced,
        LlmModelTier.Economy => ModelScoutTier.Economy,
        _ => ModelScoutTier.SmallEdge
    };

    /// <summary>
    /// Builds the envelope for each check and delegates the admission rule to it.
    /// </summary>
    private static bool MeetsCapabilityEnvelope(
        decimal capabilityScore,
        ModelScoutCapabilityEvidenceKind? kind,
        decimal? minimumCapabilityScore,
        ModelScoutTier requiredTier,
        bool requireMeasuredCapabilityScore)
        => new ModelScoutCapabilityEnvelope(minimumCapabilityScore, requiredTier, requireMeasuredCapabilityScore).Admits(capabilityScore, kind);

    /// <summary>True when the candidate's evidence is current and names this function (or no function).</summary>
    private static bool HasCurrentFunctionEvidence(ModelScoutCandidate candidate, string functionType)
    {
        // Stale evidence never qualifies, whatever function it names.
        if (!candidate.IsEvidenceCurrent) return false;
        // One clock reading is used for both expiry comparisons below.
        var now = DateTime.UtcNow;
        // A function evidence record takes precedence over the flat fields and must be unexpired.
        if (candidate.FunctionEvidence is { } evidence)
            return string.Equals(evidence.FunctionType, functionType, StringComparison.OrdinalIgnoreCase) && evidence.ExpiresAtUtc > now;
        // In the flat fields, a null expiry counts as never expiring.
        return string.Equals(candidate.EvidenceFunctionType, functionType, StringComparison.OrdinalIgnoreCase)
               && (candidate.EvidenceExpiresAtUtc is null || candidate.EvidenceExpiresAtUtc > now);
    }

    /// <summary>
    /// Reports a route as unhealthy, with a human-readable reason, from its resilience record.
    /// </summary>
    private static bool HasFailureHealth(ModelResilienceHealth? health, out string? reason)
    {
        // An open circuit whose rest period is still running counts as failing, whatever the last
        // outcome was.
        if (health is { OpenUntilUtc: { } until } && until > DateTime.UtcNow)
        {
            reason = $"resting until {until:u} after {health.ConsecutiveFailures} failures";
            return true;
        }

        // Otherwise both conditions must hold: the last call failed and there were at least three
        // consecutive failures. Two failures, or three followed by a success, do not count.
        if (health is { LastCallOutcome: ModelCallOutcome.Failure, ConsecutiveFailures: >= 3 })
        {
            // The last recorded error is preferred as the reason, with a generic message when
            // there is none.
            reason = health.LastError ?? "failed three times in a row";
            return true;
        }

        // A null health record is healthy.
        reason = null;
        return false;
    }

    /// <summary>
    /// Unregistered providers are never local. A registered one is local by its name policy or by
    /// needing no credential.
    /// </summary>
    private bool IsRegisteredLocalProvider(string provider)
        => _providerRegistry.GetProvider(provider) is { } registered
           && (LlmProviderLocalityPolicy.IsLocalProviderName(registered.ProviderName) || registered is ICredentialFreeLlmProvider);

    /// <summary>Not cooling down, its last probe did not fail, and its credential is not being rejected.</summary>
    private bool IsAvailable(string provider)
        => _cooldowns.IsProviderAvailable(provider) && !ProviderProbeService.IsFailing(provider) && _credentialProvider.IsReliable(provider);

    /// <summary>A subscription route whose quota is known to be usable right now.</summary>
    private bool HasExplicitUsableQuota(ModelCatalogEntry entry)
        => entry.SubscriptionWeight > 0m && _quota.HasUsableQuota(entry.Provider);

    /// <summary>
    /// A route is metered only when it is not a registered local provider, not a subscription CLI
    /// provider, and not marked local in settings. Missing settings count as metered.
    /// </summary>
    private async Task<bool> IsMeteredApiProviderAsync(string provider)
    {
        if (IsRegisteredLocalProvider(provider) || SubscriptionCliProviders.IsSubscriptionCliProvider(provider)) return false;
        var settings = await _settingsProvider.GetProviderSettingsAsync(provider).ConfigureAwait(false);
        return settings?.IsLocalProvider != true;
    }

    /// <summary>
    /// A route must be both a registered local provider and, for Ollama, a model that is not
    /// cloud-backed.
    /// </summary>
    private async Task<bool> IsLocalRouteAsync(string provider, string model)
    {
        if (!IsRegisteredLocalProvider(provider)) return false;
        // An Ollama-family model backed by the cloud leaves the device even though its provider is
        // local.
        if (OllamaProviderFamily.IsOllamaFamily(provider) && OllamaModelLocalityPolicy.IsCloudBacked(model)) return false;
        var settings = await _settingsProvider.GetProviderSettingsAsync(provider).ConfigureAwait(false);
        // Missing settings do not disqualify a registered local provider.
        return settings is null || settings.IsLocalProvider || LlmProviderLocalityPolicy.IsLocalProviderName(provider) || _providerRegistry.GetProvider(provider) is ICredentialFreeLlmProvider;
    }

    /// <summary>
    /// With no lane preference store, automatic Model Scout selection is treated as enabled.
    /// </summary>
    private async Task<bool> IsAutomaticModelScoutSelectionEnabledAsync()
        => _lanePreferenceStore is null
           || (await _lanePreferenceStore.GetAsync().ConfigureAwait(false)).AutomaticModeEnabled;

    /// <summary>
    /// Both invalid requests and context overflows map to InvalidRequest, and any unrecognised
    /// category becomes a generic provider failure.
    /// </summary>
    private static CredentialReliabilityOutcome ClassifyProviderFailure(string? message) => LlmErrorPolicy.Classify(message) switch
    {
        LlmFailureCategory.AuthInvalid => CredentialReliabilityOutcome.AuthenticationFailed,
        LlmFailureCategory.RateLimit => CredentialReliabilityOutcome.RateLimited,
        LlmFailureCategory.QuotaExhausted => CredentialReliabilityOutcome.QuotaExhausted,
        LlmFailureCategory.Timeout => CredentialReliabilityOutcome.Timeout,
        LlmFailureCategory.InvalidRequest or LlmFailureCategory.ContextOverflow => CredentialReliabilityOutcome.InvalidRequest,
        _ => CredentialReliabilityOutcome.ProviderFailure
    };

    /// <summary>
    /// Copies the route policy of the source selection onto the target: the capability envelope
    /// only ever tightens, and the context, function, strategy and admission prompt carry over
    /// where the target has none. A fallback is never the default route.
    /// </summary>
    private static LlmModelSelection CarryRoutePolicy(LlmModelSelection source, LlmModelSelection target, bool isFallback)
    {
        // Floors and tiers take the stronger of the two values and boolean requirements OR
        // together, so a carried route can only get stricter.
        var carried = target with
        {
            FunctionType = target.FunctionType ?? source.FunctionType,
            Strategy = target.Strategy ?? source.Strategy,
            WorkloadClass = target.WorkloadClass ?? source.WorkloadClass,
            Context = target.Context ?? source.Context,
            MinimumCapabilityScore = StrongerCapabilityFloor(target.MinimumCapabilityScore, source.MinimumCapabilityScore),
            RequiredTier = StrongerRequiredTier(target.RequiredTier, source.RequiredTier),
            RequireMeasuredCapabilityScore = target.RequireMeasuredCapabilityScore || source.RequireMeasuredCapabilityScore,
            BlockWeakerPolicyFallback = target.BlockWeakerPolicyFallback || source.BlockWeakerPolicyFallback,
            RequireCurrentFunctionEvidence = target.RequireCurrentFunctionEvidence == true || source.RequireCurrentFunctionEvidence == true
                ? true
                : target.RequireCurrentFunctionEvidence ?? source.RequireCurrentFunctionEvidence,
            IsDefault = !isFallback && target.IsDefault
        };
        // Set after the with-expression so the target's own admission prompt is kept when it has
        // one.
        carried.ExecutionAdmissionPrompt ??= source.ExecutionAdmissionPrompt;
        return carried;
    }

    /// <summary>
    /// Why the route cannot serve the request, or null. Only what is known counts: a capability
    /// the route may have is not a reason. With <paramref name="allowFunctionImplied"/> a route the
    /// user or Model Scout already chose for this function is trusted on the vision and tool-use
    /// needs the function itself implies.
    /// </summary>
    private async Task<string?> GetRouteRequirementIssueAsync(
        LlmModelSelection selection,
        bool requiresVision,
        LlmRouterOptions? options,
        bool allowFunctionImplied = false)
    {
        // An unregistered provider fails first, since the remaining checks need the provider
        // instance.
        var provider = _providerRegistry.GetProvider(selection.Provider);
        if (provider is null) return $"the provider {selection.Provider} is not connected";
        var function = selection.FunctionType;
        var visionImplied = allowFunctionImplied && ModelScoutFunctionRequirements.RequiresVision(function);
        // Vision support is asked of the provider for this model, unless the function itself
        // implies vision and trust is allowed.
        if (requiresVision && !visionImplied && !provider.SupportsVision(selection.Model))
            return "it cannot read images";
        var toolsImplied = allowFunctionImplied && ModelScoutFunctionRequirements.RequiresToolUse(function);
        // Only an explicit false blocks; an unknown tool-use capability (null) lets the route
        // through.
        if (options?.RequiresToolUse == true && !toolsImplied && selection.SupportsToolUse == false)
            return "it cannot call tools";
        // Allowing text JSON contract repair accepts a route that cannot return structured output
        // natively.
        if (options?.RequiresStructuredOutput == true && !options.AllowTextJsonContractRepair && selection.SupportsStructuredOutput == false)
            return "it cannot return structured output";
        // Both values must be known. For example, a window of 8000 against 16000 needed is
        // rejected, while an unknown window passes.
        if (options?.MinimumContextTokens is { } minimumContext && selection.MaxContextTokens is { } window && window < minimumContext)
            return $"its context window of {window} tokens is below the {minimumContext} needed";
        // A missing capability score passes; only a known score below the floor rejects.
        if (options?.MinimumCapabilityScore is { } floor && selection.CapabilityScore is { } score && score < floor)
            return $"its capability {score} is below the required {floor}";
        // Evidence of an unknown kind passes; only evidence known to be unmeasured rejects.
        if (options?.RequireMeasuredCapabilityScore == true && selection.CapabilityEvidenceKind is { } kind
            && !ModelScoutCapabilityEnvelope.IsMeasured(kind))
            return "its capability score is not measured";
        if (await IsLocalRouteForOptionsAsync(selection.Provider, selection.Model, selection.Context, options).ConfigureAwait(false))
            return "the request must stay on this device";
        // The runtime probe runs only for registered local providers that expose readiness; a
        // remote route skips it.
        if (IsRegisteredLocalProvider(selection.Provider) && provider is ILlmProviderRuntimeReadiness readiness)
        {
            // The caller's request token cancels the probe; with no options it runs with the
            // default, uncancellable token.
            var (ready, reason) = await readiness.CheckRuntimeReadinessAsync(selection.Model, options?.RequestCancellationToken ?? default).ConfigureAwait(false);
            // Only not-installed or not-found reasons reject. Any other not-ready reason is
            // ignored here, and the fixed message lets callers recognise this case.
            if (!ready && (reason.Contains("not installed", StringComparison.OrdinalIgnoreCase) || reason.Contains("not found", StringComparison.OrdinalIgnoreCase)))
                return ModelNotInstalledIssue;
        }

        // Null means nothing known rules the route out.
        return null;
    }

    /// <summary>An automatic route whose model is not installed yet may become usable once it is pulled.</summary>
    private static bool IsAutomaticCapabilityDiscoveryPending(LlmModelSelection selection, string rejection, LlmRouterOptions? options)
        => rejection == ModelNotInstalledIssue && !selection.IsUserPinned && options?.OverrideProvenance != LlmOverrideProvenance.User;

    /// <summary>
    /// For an automatic route whose local model is missing: an installed model of the same family
    /// and size, or else the provider's installed default model. A user's pin is never changed.
    /// </summary>
    private async Task<LlmModelSelection?> TryHealMissingModelSelectionAsync(string functionType, LlmModelSelection selection, bool requiresVision, LlmRouterOptions? options)
    {
        // A user pin or an unregistered provider is never healed.
        if (selection.IsUserPinned || _providerRegistry.GetProvider(selection.Provider) is not { } provider) return null;
        List<string> installed;
        try
        {
            // The installed list comes straight from the provider, so healing reflects what is
            // really on the device.
            installed = await provider.GetAvailableModelsAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            // Network, timeout and cancellation failures mean no heal; other exceptions propagate
            // to the caller.
            return null;
        }

        // The default model is looked up only to serve as the second choice.
        var defaultModel = (await _settingsProvider.GetProviderSettingsAsync(selection.Provider).ConfigureAwait(false))?.DefaultModel;
        // A model of the same canonical family and size wins. Otherwise the installed copy of the
        // provider's default model is used.
        var healed = installed.FirstOrDefault(model => ModelScoutDefaults.SameCanonicalPolicyIdentity(model, selection.Model))
            ?? installed.FirstOrDefault(model => defaultModel is not null && IsExactRouteIdentity(selection.Provider, model, selection.Provider, defaultModel));
        // A heal that would lose needed vision support is refused rather than returned.
        if (healed is null || (requiresVision && !provider.SupportsVision(healed))) return null;
        _logger.LogInformation("Healed missing model {Provider}/{Model} to installed {Healed} for {FunctionType}", selection.Provider, selection.Model, healed, functionType);
        // Treated as the same route, not a fallback, so the original policy and default flag carry
        // over.
        return CarryRoutePolicy(selection, selection with
        {
            Model = healed,
            Reason = $"{selection.Model} is not installed; using installed {healed}"
        }, isFallback: false);
    }

    /// <summary>Why the selection cannot run native tool use, or null when it can.</summary>
    private string? GetToolUseSelectionIssue(LlmModelSelection selection)
    {
        // An explicit false fails fast; null falls through to the adapter check.
        if (selection.SupportsToolUse == false) return "the model does not support native tool calls";
        // The provider must expose a non-null tool-use provider for native tool calls to run.
        return _providerRegistry.GetProvider(selection.Provider) is IToolUseProviderSource { ToolUseProvider: not null }
            ? null
            : $"{selection.Provider} has no tool-use adapter";
    }

    /// <summary>Refuses a route that contradicts the caller's explicit model request.</summary>
    private void ValidateModelRequestRoute(string functionType, LlmRouterOptions? options, string provider, string model)
    {
        // With no model request there is nothing to contradict.
        if (options?.ModelRequest is not { } request) return;
        // A blank requested provider matches any provider; otherwise names compare after resolving
        // to the registered spelling.
        var providerMatches = string.IsNullOrWhiteSpace(request.Provider)
            || string.Equals(ResolveRegisteredProviderName(request.Provider), provider, StringComparison.OrdinalIgnoreCase);
        // With no exact model, an empty preferred list matches anything, else one preferred model
        // must match. For example, preferred ["a", "b"] with route "b" passes.
        var modelMatches = string.IsNullOrWhiteSpace(request.Model)
            ? request.PreferredModels.Count == 0 || request.PreferredModels.Any(preferred => IsExactRouteIdentity(provider, preferred, provider, model))
            : IsExactRouteIdentity(provider, request.Model, provider, model);
        // The message names either the requested model or the preferred list, joined with commas.
        if (!providerMatches || !modelMatches)
            throw new LlmModelRequestUnavailableException(
                $"The model request for {functionType} asked for {request.Provider}/{request.Model ?? string.Join(", ", request.PreferredModels)}, but routing arrived at {provider}/{model}.");
    }

    /// <summary>
    /// Reads the preference only for the audit, so a settings read failure cannot fail the
    /// selection itself.
    /// </summary>
    private async Task<LlmFunctionPreference?> TryReadPreferenceForAuditAsync(string functionType)
    {
        try
        {
            return await _settingsProvider.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; any other failure is logged and the audit proceeds
            // without a preference.
            _logger.LogWarning(ex, "Could not read the preference of {FunctionType} for its audit row", functionType);
            return null;
        }
    }

    /// <summary>
    /// Passes its arguments through to the audit writer, supplying an empty trace when the caller
    /// gives none.
    /// </summary>
    private Task AppendSelectionAuditAsync(
        string functionType,
        string prompt,
        LlmRouterOptions? options,
        LlmFunctionPreference? before,
        LlmModelSelection? selection,
        string correlationId,
        bool requiresVision,
        string? error = null,
        Exception? failure = null,
        RoutingSelectionTrace? trace = null)
        => AppendAuditSafelyAsync(functionType, prompt, correlationId, options, error, before, requiresVision, trace ?? new RoutingSelectionTrace(), selection, failure);

    /// <summary>
    /// The order of the checks matters. A reason containing "Model Scout" wins over every prefix;
    /// for example, "Explicit User override" matches nothing and falls through to "lane-router".
    /// </summary>
    private static string ClassifySelectionTrigger(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return "automatic";
        if (reason.Contains("Model Scout", StringComparison.OrdinalIgnoreCase)) return "model-scout";
        if (reason.StartsWith("Capability fallback", StringComparison.OrdinalIgnoreCase)) return "capability-fallback";
        if (reason.StartsWith("Tool-use fallback", StringComparison.OrdinalIgnoreCase)) return "tool-use-fallback";
        if (reason.StartsWith("Stored preference", StringComparison.OrdinalIgnoreCase)) return "stored-preference";
        if (reason.StartsWith("Default ", StringComparison.OrdinalIgnoreCase)) return "settings-default";
        if (reason.Contains("not installed", StringComparison.OrdinalIgnoreCase)) return "missing-model-heal";
        return "lane-router";
    }

    /// <summary>
    /// Request, policy and budget gate failures share one scope; every other exception counts as a
    /// function route failure.
    /// </summary>
    private static string ClassifySelectionFailureScope(Exception? failure) => failure switch
    {
        null => "none",
        LlmModelRequestUnavailableException or LlmRouteSelectionBlockedException or MissionBudgetExceededException
            => LlmRoutingAuditFailureScopes.RequestProofOrPolicyGate,
        _ => LlmRoutingAuditFailureScopes.FunctionRouteFailure
    };

    /// <summary>Admits the route under the constraint that chose it: the user's, Model Scout's or the router's own.</summary>
    private Task<LlmModelSelection> AdmitScoutSelectionAsync(string functionType, string prompt, LlmModelSelection selection, LlmRouterOptions? options, bool requiresVision)
    {
        // A user pin or a full provider-and-model override makes the constraint exact-user.
        // Otherwise a decision receipt means model-scout, and anything else is manual.
        var constraint = selection.IsUserPinned || (!string.IsNullOrWhiteSpace(options?.OverrideProvider) && !string.IsNullOrWhiteSpace(options?.OverrideModel))
            ? "exact-user"
            : selection.ModelScoutDecisionReceipt is not null ? "model-scout" : "manual";
        // Admission runs synchronously and may throw; the method then wraps the unchanged
        // selection in a completed task.
        ModelScoutExecutionAdmission.AdmitExactConstraint(functionType, selection, constraint);
        return Task.FromResult(selection);
    }

    /// <summary>The constraint the route was admitted under, for the execution-started receipt.</summary>
    private Task<string> AdmitScoutExecutionAsync(string functionType, LlmModelSelection model, LlmRouterOptions? options)
        => Task.FromResult(ModelScoutExecutionAdmission.Find(model.AuditCorrelationId)
            ?? (model.IsUserPinned ? "exact-user" : model.ModelScoutDecisionReceipt is not null ? "model-scout" : "manual"));

    /// <summary>
    /// Reserves the physical attempt: a bound local-inference call must target its verified local
    /// route, a mission past its deadline may not start a call, and the in-flight invocation, if
    /// any, is marked reserved.
    /// </summary>
    private async Task ReservePhysicalAttemptAsync(
        LlmModelSelection model,
        Dictionary<string, object> physicalSettings,
        int inputCount,
        bool embedding,
        IToolUseProvider? toolTransport,
        LocalInferenceRoute? localInferenceRoute)
    {
        // The bound-call requirement is checked again at the physical attempt, not only during
        // selection.
        LocalInferenceTaskScope.RequireBoundCall(localInferenceRoute);
        // A bound route must match the selection's provider and model exactly, or the attempt is
        // held.
        if (localInferenceRoute is not null && !localInferenceRoute.Matches(model.Provider, model.Model))
            throw new InvalidOperationException(LocalInferenceTaskScope.HoldReason);
        // The budget checks run only inside a mission budget execution scope.
        if (MissionBudgetExecutionScope.Current is { } budget)
        {
            // The ledger read ignores caller cancellation, so the gate is evaluated in full once
            // it starts.
            var snapshot = await budget.Ledger.ReadAsync(budget.ProfileId, budget.Reference, CancellationToken.None).ConfigureAwait(false);
            // A missing snapshot, or one that does not list this mission, blocks the call the same
            // way an exhausted budget would.
            if (snapshot is null || !snapshot.Members.Contains(budget.MissionId))
                throw new MissionBudgetExceededException("The mission has no budget ledger entry, so no model call may start.");
            // A deadline equal to the current time already counts as passed.
            if (snapshot.Limits.DeadlineUtc is { } deadline && deadline <= DateTimeOffset.UtcNow)
                throw new MissionBudgetExceededException("The mission's deadline has passed; no further model calls may start.");
        }

        // A record copy marks the attempt reserved, starting a fresh attempt when none exists yet.
        if (PhysicalInvocationSlot.Value is { } invocation)
            invocation.Attempt = (invocation.Attempt ?? new PhysicalAttempt()) with { Reserved = true };
    }

    /// <summary>
    /// The strategy comparison ignores case.
    /// </summary>
    private static bool IsRouteSurvivalAlternate(LlmModelSelection model)
        => string.Equals(model.Strategy, "route-survival-alternate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null error is never a cancellation; both "canceled" and "cancelled" spellings are
    /// recognised in any case.
    /// </summary>
    private static bool IsCallerCancellationTerminal(string? error)
        => error is not null && (error.Contains("canceled", StringComparison.OrdinalIgnoreCase) || error.Contains("cancelled", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null options mean no cancellation was requested.
    /// </summary>
    private static bool IsRequestCancellationRequested(LlmRouterOptions? options)
        => options?.RequestCancellationToken.IsCancellationRequested == true;

    /// <summary>The terminal row of a route-survival alternate, correlated to the primary's execution row.</summary>
    private async Task AppendRouteSurvivalTerminalAuditAsync(
        string functionType,
        LlmModelSelection model,
        LlmRouterOptions? options,
        bool succeeded,
        bool fallbackUsed,
        long responseTimeMs,
        int totalTokens,
        decimal estimatedCost,
        string? error)
    {
        // Persisting this row is mandatory: failure surfaces as an exception instead of being
        // logged and swallowed.
        try
        {
            // Each text field is passed to the sanitizer with its own length bound, and the row
            // reuses the selection's correlation id.
            await _routingAuditStore.AppendAsync(new LlmRoutingAuditEntry
            {
                EventKind = succeeded ? LlmRoutingAuditEventKinds.RouteExecuted : LlmRoutingAuditEventKinds.RouteExecutionFailed,
                Actor = "llm-router",
                Trigger = "route-survival-terminal",
                FunctionType = RoutingDiagnosticSanitizer.Sanitize(functionType, 160) ?? "unknown-function",
                AfterProvider = RoutingDiagnosticSanitizer.Sanitize(model.Provider, 80),
                AfterModel = RoutingDiagnosticSanitizer.Sanitize(model.Model, 240),
                Reason = succeeded ? "The route-survival alternate completed the call." : "The route-survival alternate failed too.",
                EvidenceJson = JsonSerializer.Serialize(new { fallbackUsed, responseTimeMs, totalTokens, estimatedCost }, RoutingAuditJsonOptions),
                CorrelationId = model.AuditCorrelationId,
                SessionId = options?.SessionId,
                TurnId = options?.TurnId,
                Succeeded = succeeded,
                Error = RoutingDiagnosticSanitizer.Sanitize(error, 2000)
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not MissionBudgetExceededException)
        {
            // Budget exceptions pass through unchanged; any other persistence failure is wrapped
            // with the function name.
            throw new RoutingAuditPersistenceException(
                $"The route-survival terminal receipt for '{functionType}' could not be committed.", ex);
        }
    }

    /// <summary>
    /// Reads current budget pressure without letting a failed read stop routing.
    /// </summary>
    private async Task<BudgetPressureSnapshot> SafeReadBudgetPressureAsync()
    {
        try
        {
            // The null-forgiving read relies on callers checking the source first, as the fallback
            // cost limit does.
            return await _budgetPressureSource!.GetCurrentAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; any other failure makes routing behave as if no budget
            // pressure existed.
            _logger.LogWarning(ex, "Budget pressure could not be read; routing proceeds as unconstrained");
            return BudgetPressureSnapshot.Unconstrained;
        }
    }

    /// <summary>
    /// The most an automatic fallback may spend: what is left of the monthly cloud budget, or of
    /// the metered daily cap after today's metered spend, whichever is smaller; null when neither
    /// is set.
    /// </summary>
    private async Task<decimal?> GetAutomaticFallbackCostLimitAsync()
    {
        // A missing policy store means the default policy; stored policy is normalized before use.
        var policy = _routingPolicyStore is null
            ? RoutingPolicy.Default
            : RoutingPolicy.NormalizeUntrusted(await _routingPolicyStore.GetAsync().ConfigureAwait(false));
        decimal? limit = null;
        if (policy.MonthlyCloudBudgetUsd is { } monthly)
        {
            var pressure = _budgetPressureSource is null ? BudgetPressureSnapshot.Unconstrained : await SafeReadBudgetPressureAsync().ConfigureAwait(false);
            // Overspending clamps at zero. For example, a 100 budget with 30 spent this month
            // leaves 70.
            limit = Math.Max(0m, monthly - pressure.MonthToDateUsd);
        }

        if (policy.MeteredPipelineDailyCapUsd is { } daily)
        {
            // Only non-local providers count toward metered spend, and a provider with no record
            // for today adds zero.
            var spentToday = _providerRegistry.GetAllProviders()
                .Where(p => !IsRegisteredLocalProvider(p.ProviderName))
                .Sum(p => ProviderUsageRecorder.Today(p.ProviderName)?.CostUsd ?? 0m);
            var remaining = Math.Max(0m, daily - spentToday);
            // The tighter limit wins. Continuing the example, a daily cap of 10 with 4 spent
            // leaves 6, so the limit is min(70, 6) = 6.
            limit = limit is null ? remaining : Math.Min(limit.Value, remaining);
        }

        // Null means neither budget is configured, so the automatic fallback has no cost cap.
        return limit;
    }

    /// <summary>The registered governor's decision, or else the registered route advisors asked in priority order.</summary>
    private async Task<LlmRoutingGovernorDecision> GetRoutingGovernorDecisionAsync(LlmRouteAdvisorContext context, CancellationToken cancellationToken)
    {
        // A registered governor makes the whole decision; advisors are consulted only when there
        // is none.
        if (_routingGovernor is not null)
            return await _routingGovernor.GetRecommendationAsync(context, cancellationToken).ConfigureAwait(false);

        var candidates = new List<LlmRoutingGovernorCandidate>();
        var evaluations = new List<LlmRoutingGovernorEvaluation>();
        // Advisors run in ascending priority order and the sort is stable, so ties keep
        // registration order.
        foreach (var advisor in _routeAdvisors.OrderBy(a => a.Priority))
        {
            try
            {
                var recommendation = await LlmRouteAdvisorPolicy.EvaluateAsync(advisor, context, cancellationToken).ConfigureAwait(false);
                // Each advisor gets an evaluation row, with or without a recommendation.
                evaluations.Add(new LlmRoutingGovernorEvaluation(advisor.PolicyName, advisor.PolicyKind, advisor.Priority, recommendation is not null,
                    recommendation?.Provider, recommendation?.Model, recommendation?.PersistPreference == true, recommendation?.Reason));
                // Only advisors that actually recommend a route become candidates.
                if (recommendation is not null)
                    candidates.Add(new LlmRoutingGovernorCandidate(advisor.PolicyName, advisor.PolicyKind, advisor.Priority, recommendation));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing advisor is recorded with its message and skipped; cancellation still
                // ends the loop.
                evaluations.Add(new LlmRoutingGovernorEvaluation(advisor.PolicyName, advisor.PolicyKind, advisor.Priority, false, ErrorMessage: ex.Message));
            }
        }

        // The top candidate is the first advisor, in priority order, that recommended a route.
        // With none, the decision carries no recommendation and the General kind.
        var top = candidates.FirstOrDefault();
        return new LlmRoutingGovernorDecision
        {
            AdvisorName = top?.AdvisorName,
            PolicyKind = top?.PolicyKind ?? LlmRoutePolicyKind.General,
            Priority = top?.Priority ?? 0,
            Recommendation = top?.Recommendation,
            Candidates = candidates,
            Evaluations = evaluations
        };
    }

    /// <summary>
    /// Fields the advisor candidates do not carry are recorded as null in the trace.
    /// </summary>
    private static IReadOnlyList<RoutingGovernorCandidateTrace> CaptureGovernorCandidates(LlmRoutingGovernorDecision decision)
        => decision.Candidates.Select(candidate => new RoutingGovernorCandidateTrace(
            candidate.AdvisorName,
            candidate.PolicyKind,
            candidate.Priority,
            candidate.Recommendation.Provider,
            candidate.Recommendation.Model,
            null,
            null,
            candidate.Recommendation.MinimumCapabilityScore,
            candidate.Recommendation.RequireMeasuredCapabilityScore,
            candidate.Recommendation.RequiredTier,
            candidate.Recommendation.BlockWeakerPolicyFallback,
            candidate.Recommendation.RequireCurrentFunctionEvidence,
            candidate.Recommendation.RequiresVision,
            null,
            null,
            null,
            null,
            candidate.Recommendation.PersistPreference,
            candidate.Recommendation.Reason)).ToList();
}
