/*
 * Builds, for each agent turn, a priority-ordered set of provider/model lanes. Candidates come
 * from up to four sources in a fixed order: the turn's exact override, the resolved agent profile
 * route, one of two ranking paths (the lane route selector or the older scout), and enabled
 * configured providers as fallbacks. Every collaborator is looked up from the service provider on
 * each call, and a source that is missing or throws is skipped with a log so the other sources
 * still contribute. A shared route set drops any later lane that repeats an earlier
 * provider/model/effort route, so insertion order decides which duplicate survives. One gating
 * helper, backed by a per-call settings cache, marks selected, profile and scout lanes unavailable
 * instead of removing them, and the final set is sorted by priority.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.Agent.Routing;

/// <summary>
/// Keeps no per-turn state in fields. Every collection and cache lives inside GetLanesAsync, so
/// concurrent calls share only the injected service provider, options and logger.
/// </summary>
public sealed class ModelScoutAgentLaneSource : IAgentLaneSource
{
    /// <summary>
    /// Routing collaborators are resolved from here inside each call rather than injected, so any
    /// of them may be absent and its lane source is then skipped.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IOptions<AgentLaneOptions> _options;
    private readonly ILogger<ModelScoutAgentLaneSource>? _logger;

    /// <summary>
    /// The override lane and the profile lane use fixed names. Scout and fallback lanes use these
    /// prefixes plus a 1-based counter, such as "scout-1" or "fallback-2".
    /// </summary>
    public const string SelectedRouteLane = "selected";
    public const string ProfileRouteLane = "profile";
    public const string ScoutLanePrefix = "scout-";
    public const string FallbackLanePrefix = "fallback-";

    public ModelScoutAgentLaneSource(
        IServiceProvider services,
        IOptions<AgentLaneOptions>? options = null,
        ILogger<ModelScoutAgentLaneSource>? logger = null)
    {
        _services = services;
        // Stored with the null-forgiving operator even when no options were supplied;
        // GetLanesAsync reads through a null-conditional and falls back to default options.
        _options = options!;
        _logger = logger;
    }

    /// <summary>
    /// Returns lanes sorted ascending by Priority, where lower values are tried first. The
    /// sticky-override path returns early with a single lane and skips profile resolution, ranking
    /// and fallbacks entirely.
    /// </summary>
    public async ValueTask<AgentLaneSet> GetLanesAsync(AgentTurnRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var options = _options?.Value ?? new AgentLaneOptions();
        var lanes = new List<AgentLane>();
        // Holds keys of the form "provider/model" or "provider/model@effort", compared
        // case-insensitively and filled by AddLane.
        var seenRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var settingsProvider = _services.GetService<ILlmSettingsProvider>();
        var providerRegistry = _services.GetService<ILlmProviderRegistry>();
        // Subscription-CLI and local providers short-circuit before the key
        // check, so this only affects API-key-gated lanes.
        var apiKeyProvider = _services.GetService<ILlmApiKeyProvider>();

// Provider-enabled + health-check snapshot for the selected / profile-pinned
// lanes. Neither candidate source below filters disabled or health-check-disabled
// connectors, and a pin entered back when the connector was healthy must not
// outlive the now-broken connection.
        var providerSettingsByName = new Dictionary<string, LlmProviderSettings>(StringComparer.OrdinalIgnoreCase);
        // With no settings provider the cache stays empty, and GetProviderDisableReasonAsync then
        // treats every registered provider as selectable.
        if (settingsProvider is not null)
        {
            try
            {
                // A failure here leaves the cache partly or wholly empty; later lookups then fall
                // through to the per-provider read in the helper below.
                foreach (var row in await settingsProvider.GetAllProviderSettingsAsync().ConfigureAwait(false))
                    providerSettingsByName[row.ProviderName] = row;
            }
            catch (Exception exEnumerateProviderSettings) when (exEnumerateProviderSettings is not OperationCanceledException)
            {
                _logger?.LogDebug(exEnumerateProviderSettings, "Could not enumerate provider settings for multi-lane routing.");
            }
        }

        // Disabled reason for a provider that must not be actively selected right
        // now, or null when it is selectable.
        async Task<string?> GetProviderDisableReasonAsync(string providerName)
        {
            // Checks run in a fixed order and the first hit wins: unregistered, then missing
            // settings, then disabled, then disabled by health check. A null registry skips the
            // registration check rather than failing it.
            if (providerRegistry is not null && providerRegistry.GetProvider(providerName) is null)
                return $"provider '{providerName}' is not registered";

            LlmProviderSettings? row = null;
            // Rows found by the single-row read are added to the cache, so a provider that appears
            // in several lanes is read at most once per call when the read succeeds.
            if (!providerSettingsByName.TryGetValue(providerName, out row) && settingsProvider is not null)
            {
                // Cache miss (provider outside the configured set) — fall
                // back to a single-row read so a pinned override still gates
                // correctly.
                try
                {
                    row = await settingsProvider.GetProviderSettingsAsync(providerName).ConfigureAwait(false);
                    if (row is not null)
                        providerSettingsByName[providerName] = row;
                }
                catch (Exception exGetSettings) when (exGetSettings is not OperationCanceledException)
                {
                    _logger?.LogDebug(exGetSettings, "Could not read provider settings for {Provider}", providerName);
                }
            }
            // With no settings provider, a missing row means selectable; with one, a missing row
            // means not configured, and the lane is kept but marked unavailable.
            if (row is null)
                return settingsProvider is null ? null : $"provider '{providerName}' is not configured";
            if (!row.IsEnabled)
                return $"provider '{providerName}' is disabled";
            // The health-check reason is appended only when non-blank, e.g. "provider 'x' is
            // disabled by its health check (timeout)".
            if (row.DisabledByHealthCheck)
                return string.IsNullOrWhiteSpace(row.HealthCheckDisabledReason)
                    ? $"provider '{providerName}' is disabled by its health check"
                    : $"provider '{providerName}' is disabled by its health check ({row.HealthCheckDisabledReason})";
            return null;
        }

        // Builds the dedup key from the trimmed provider, the trimmed model part of the split and
        // the reasoning effort, where the lane's own effort takes precedence over one carried in
        // the model string. Example: provider "a", model "m" and lane effort "high" give
        // "a/m@high"; with no effort anywhere the key is "a/m". The first lane with a given key is
        // kept, even when a later duplicate would have had a lower priority.
        void AddLane(AgentLane lane)
        {
            var pair = ModelReasoningSelection.Split(lane.Model);
            var route = $"{lane.Provider.Trim()}/{pair.Model.Trim()}{(string.IsNullOrWhiteSpace(lane.ReasoningEffort ?? pair.Effort) ? string.Empty : "@" + (lane.ReasoningEffort ?? pair.Effort)!.Trim())}";
            if (!seenRoutes.Add(route)) return;
            lanes.Add(lane);
        }

// Per-turn override
        var hasExactOverride = !string.IsNullOrWhiteSpace(request.ProviderOverride) && !string.IsNullOrWhiteSpace(request.ModelOverride);

        // When the caller disables route fallback, the exact override lane is
        // the only lane.
        var stickyOverride = request.DisableRouteFallback && hasExactOverride;

        // An honoured override pin skips both Model Scout paths below.
        var overridePinHoldsLane = false;

        // An override counts only when both provider and model are non-blank; a provider or model
        // on its own adds no selected lane.
        if (hasExactOverride)
        {
            var overrideProvider = request.ProviderOverride!.Trim();
            var overrideModel = request.ModelOverride!.Trim();

            // A sticky override is never gated, so it is returned even when its provider is
            // unregistered or disabled. Any other override goes through the same gate as the other
            // lanes.
            var overrideProviderDisableReason = stickyOverride
                ? null
                : await GetProviderDisableReasonAsync(overrideProvider).ConfigureAwait(false);

            // A pin comes either from the caller disabling fallback or from user provenance. A
            // null provenance is not a pin here, yet the lane below records User as its
            // provenance.
            var overrideIsPin = request.DisableRouteFallback || request.RouteOverrideProvenance == LlmOverrideProvenance.User;

// An override whose connection has been disabled does not hold the lane on its own.
            overridePinHoldsLane = overrideIsPin && overrideProviderDisableReason is null;

            // Priority -20 sorts this lane ahead of every other source. Its health key is scoped
            // to the conversation, while profile, scout and fallback keys are shared by route.
            AddLane(new AgentLane(
                SelectedRouteLane,
                overrideProvider,
                overrideModel)
            {
                ReasoningEffort = request.ReasoningEffort,
                Description = "Selected model for this turn",
                Priority = -20,
                IsExplicitPin = overrideIsPin,
                RouteProvenance = request.RouteOverrideProvenance ?? LlmOverrideProvenance.User,
                DisabledReason = overrideProviderDisableReason,
                LocalInferenceRoute = request.LocalInferenceRoute,
                ReducedRefusal = IsReducedRefusalModel(overrideProvider, overrideModel),
                HealthKey = $"selected:{request.ConversationId}:{overrideProvider}/{overrideModel}",
            });

            // The early-return set takes its health scope only from the request's profile
            // override, since the profile resolver is never consulted on this path.
            if (stickyOverride)
            {
                // Pin present and fallback explicitly disabled by the caller:
                // exactly one lane.
                return new AgentLaneSet
                {
                    Lanes = lanes,
                    DefaultLane = SelectedRouteLane,
                    HandOffOnRefusal = false,
                    MaxLanesPerRequest = 1,
                    UnavailableLaneCooldown = options.UnavailableLaneCooldown,
                    HealthScope = request.ProfileIdOverride is { } o ? $"profile:{o:D}" : "profile:default",
                };
            }
        }

// Profile-route lane
        Guid? requestedProfileId = request.ProfileIdOverride;
        // Default routing function type. It is replaced by the profile's RoutingFunctionType when
        // that is non-blank, and it feeds both ranking paths.
        var conversationFunctionType = "agent-chat";
        var profileResolver = _services.GetService<IProfileResolver>();
        if (profileResolver is not null)
        {
            try
            {
                var profile = await profileResolver.ResolveAsync(
                    request.ConversationId,
                    request.ProfileIdOverride,
                    ct).ConfigureAwait(false);
                // An explicit profile override still wins. The resolved profile's id fills in only
                // when none was given, and later sets the health scope.
                requestedProfileId ??= profile.Snapshot.Id;
                if (!string.IsNullOrWhiteSpace(profile.Snapshot.RoutingFunctionType))
                    conversationFunctionType = profile.Snapshot.RoutingFunctionType!;
                // A profile lane is added only when both provider and model are set; otherwise
                // only the id and the function type are taken from the profile.
                if (!string.IsNullOrWhiteSpace(profile.Snapshot.Provider)
                    && !string.IsNullOrWhiteSpace(profile.Snapshot.Model))
                {
                    var providerName = profile.Snapshot.Provider.Trim();
                    var modelName = profile.Snapshot.Model.Trim();
                    var profileDisableReason = await GetProviderDisableReasonAsync(providerName).ConfigureAwait(false);
                    // The profile lane is a pin only when its provenance is Agent, its provider
                    // passes the gate and the caller disabled fallback. User provenance raises its
                    // priority without making it a pin.
                    var provenance = profile.Snapshot.RouteProvenance;
                    // User or agent provenance gives priority -10, after the selected lane but
                    // before the scouts. Any other provenance gives 30, after ordinary scout lanes
                    // (11, 12, ...) and before fallbacks (51 onward).
                    var isOverride = provenance is LlmOverrideProvenance.User or LlmOverrideProvenance.Agent;
                    // A pin to a provider whose connection got disabled is not
                    // honoured as a pin: the pin predates whatever broke the
                    // connection, and keeping it blocks every turn that uses
                    // this profile. The lane keeps its priority and stays
                    // visible as unavailable, with the provider's reason.
                    AddLane(new AgentLane(
                        ProfileRouteLane,
                        providerName,
                        modelName)
                    {
                        ReasoningEffort = request.ReasoningEffort ?? profile.Snapshot.ReasoningEffort,
                        Description = $"Agent profile route ({profile.Snapshot.Name})",
                        Priority = isOverride ? -10 : 30,
                        IsExplicitPin = profile.Snapshot.RouteProvenance == LlmOverrideProvenance.Agent
                            && profileDisableReason is null && request.DisableRouteFallback,
                        RouteProvenance = profile.Snapshot.RouteProvenance,
                        DisabledReason = profileDisableReason,
                        ReducedRefusal = IsReducedRefusalModel(providerName, modelName),
                        HealthKey = $"route:{providerName}/{modelName}",
                    });
                }
            }
            catch (Exception exResolveProfile) when (exResolveProfile is not OperationCanceledException)
            {
                // A resolver failure leaves the default function type and the request's own
                // profile id in place, and the other sources still run.
                _logger?.LogDebug(exResolveProfile, "Could not resolve agent profile for multi-lane routing in {Conversation}", request.ConversationId);
            }
        }

        // Counts scout candidates tried, including ones AddLane drops as duplicates, so scout
        // names can skip numbers and duplicates count toward the cap.
        var routerCoveredScoutLanes = 0;
        // When set, fallback discovery is skipped, so configured providers cannot stand in for a
        // lane the router left unresolved.
        var routerCouldNotResolveFunctionLanes = false;
        var laneSelector = _services.GetService<ILaneRouteSelector>();
        var catalogProvider = _services.GetService<IModelCatalogProvider>();
        var inventoryBuilder = _services.GetService<ILaneInventorySnapshotBuilder>();

        // The newer selector path needs all three services; if any is missing, the older scout
        // path below runs instead. Neither path runs while an honoured override pin holds the
        // lane.
        if (!overridePinHoldsLane && laneSelector is not null && catalogProvider is not null && inventoryBuilder is not null)
        {
            // An explicit routing interactivity wins, otherwise the unattended flag decides. Only
            // interactive turns get a timeout, and a timeout of zero or less disables it, so
            // unattended ranking runs until the caller cancels.
            var surfaceInteractivity = request.RoutingInteractivity ?? (request.UnattendedAgentTurn ? LlmInteractivity.Unattended : LlmInteractivity.Interactive);
            using var routerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (surfaceInteractivity == LlmInteractivity.Interactive && options.InteractiveScoutTimeout > TimeSpan.Zero)
                routerCts.CancelAfter(options.InteractiveScoutTimeout);
            var routerToken = routerCts.Token;
            try
            {
                var preferenceStore = _services.GetService<ILlmLanePreferenceStore>();
                var preferences = preferenceStore is not null
                    ? await preferenceStore.GetAsync(routerToken).ConfigureAwait(false)
                    : new LlmLaneSettingsSnapshot(true);

                var taskDemand = request.RoutingDemand;
                // A heavy task or a tool-chain surface requires frontier-level models; a null
                // demand requires neither.
                var requiresFrontierLevel = taskDemand?.Complexity == LlmTaskComplexity.Heavy
                                            || taskDemand?.Surface == LlmWorkSurface.ToolChain;
                var lane = FunctionLaneMap.Resolve(conversationFunctionType, request.RoutingDemand, requiresFrontierLevel);
                var overrideChoice = preferences.GetOverride(lane);
                // With automatic mode off and no override for this lane, nothing is ranked, and
                // the flag also suppresses fallback discovery below.
                if (!preferences.AutomaticModeEnabled && overrideChoice is null)
                {
                    routerCouldNotResolveFunctionLanes = true;
                }
                else
                {
                    var available = await inventoryBuilder.BuildAsync(routerToken).ConfigureAwait(false);
                    // The deep-reserve lane always requires frontier models. At least two
                    // candidates are requested even when MaxScoutLanes is 0 or 1, while the loop
                    // keeps at most max(1, MaxScoutLanes); e.g. 0 asks for two and keeps one.
                    // Vision is required only when images arrive without text descriptions.
                    var result = laneSelector.Select(
                        new LaneRouteSelectionRequest
                        {
                            Lane = lane,
                            ExplicitOverride = overrideChoice,
                            ExplicitOverrideIsUserChatPick = overrideChoice is not null,
                            RequireFrontier = requiresFrontierLevel || lane == LlmWorkLane.DeepReserve,
                            AllowDegradedOnce = false,
                            RequiresTools = !request.HostToolsWithheld,
                            RequiresVision = request.EffectiveImages.Count > 0
                                             && (request.ImageDescriptions is null || request.ImageDescriptions.Count == 0),
                            MaxCandidates = Math.Max(2, options.MaxScoutLanes),
                        },
                        catalogProvider.Current,
                        available);

                    // These two failure kinds also suppress fallback discovery. Any other failure
                    // leaves discovery on and simply adds no scout lanes.
                    if (result.FailureKind is LaneRouteFailureKind.FrontierRequired or LaneRouteFailureKind.AccountabilityRefused)
                        routerCouldNotResolveFunctionLanes = true;

                    if (result.IsSuccess)
                    {
                        foreach (var candidate in result.Candidates)
                        {
                            var provider = candidate.Provider;
                            var model = candidate.Model;
                            var providerDisable = await GetProviderDisableReasonAsync(provider).ConfigureAwait(false);
                            // Scout lane n gets priority 10+n, or 90+n for the provider matched by
                            // name here, which also always prefers on decline. For example, the
                            // third candidate gets 13, or 93 for that provider.
                            var isVenice = provider.Equals("Venice", StringComparison.OrdinalIgnoreCase);
                            routerCoveredScoutLanes++;
                            AddLane(new AgentLane(
                                $"{ScoutLanePrefix}{routerCoveredScoutLanes}",
                                provider,
                                model)
                            {
                                Description = $"Model Scout v2 ({FunctionLaneMap.DisplayName(lane)} #{routerCoveredScoutLanes})",
                                Priority = isVenice ? 90 + routerCoveredScoutLanes : 10 + routerCoveredScoutLanes,
                                PreferOnDecline = isVenice || IsReducedRefusalModel(provider, model),
                                ReducedRefusal = IsReducedRefusalModel(provider, model),
                                DisabledReason = providerDisable,
                                HealthKey = $"route:{provider}/{model}",
                            });
                            if (routerCoveredScoutLanes >= Math.Max(1, options.MaxScoutLanes))
                                break;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && routerCts.IsCancellationRequested)
            {
                // Reached only when the linked timer fired and the caller's token did not; a
                // cancellation by the caller propagates out of GetLanesAsync.
                _logger?.LogWarning("Model Scout v2 lane selection timed out after {TimeoutSeconds:0.##}s for {Conversation}; falling back to healthy configured providers.", options.InteractiveScoutTimeout.TotalSeconds, request.ConversationId);
            }
            catch (Exception exLaneSelect) when (exLaneSelect is not OperationCanceledException)
            {
                // Any other failure keeps the lanes gathered so far, and processing continues to
                // fallback discovery.
                _logger?.LogDebug(exLaneSelect, "Model Scout v2 could not select lanes for {Conversation}; falling back to healthy configured providers.", request.ConversationId);
            }
        }
        else if (!overridePinHoldsLane && _services.GetService<IModelScout>() is { } modelScout)
        {
            var shouldRunScout = true;
            var scoutRoutingGate = _services.GetService<IModelScoutRoutingGate>();
            if (scoutRoutingGate is not null)
            {
                try
                {
                    // A gate that throws is treated as enabled, so the scout still runs.
                    shouldRunScout = await scoutRoutingGate.IsAutomaticSelectionEnabledAsync(ct).ConfigureAwait(false);
                }
                catch (Exception exScoutGate) when (exScoutGate is not OperationCanceledException)
                {
                    shouldRunScout = true;
                }
            }
            if (shouldRunScout)
            {
                var scoutInteractivity = request.RoutingInteractivity
                    ?? (request.UnattendedAgentTurn ? LlmInteractivity.Unattended : LlmInteractivity.Interactive);
                using var scoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                if (scoutInteractivity == LlmInteractivity.Interactive && options.InteractiveScoutTimeout > TimeSpan.Zero)
                    scoutCts.CancelAfter(options.InteractiveScoutTimeout);
                var scoutToken = scoutCts.Token;
                try
                {
                    // Uses the same vision rule as the selector path: images present and no
                    // descriptions supplied.
                    var hasPlaintextImages = request.EffectiveImages.Count > 0
                                             && (request.ImageDescriptions is null || request.ImageDescriptions.Count == 0);
                    // Input tokens are estimated as a third of the message length, with a floor of
                    // 1000: a 6000-character message gives 2000, and a 900-character one gives
                    // 1000. Output is fixed at 2000 tokens.
                    var scoutDecision = await modelScout.RecommendAsync(new ModelScoutRecommendationRequest
                    {
                        ModelRequest = request.ModelRequest?.Snapshot(),
                        FunctionType = conversationFunctionType,
                        Interactivity = scoutInteractivity,
                        Tier = scoutInteractivity == LlmInteractivity.Interactive ? ModelScoutTier.Interactive : ModelScoutTier.Background,
                        PreferredModelConnection = ModelScoutConnectionPreference.Unspecified,
                        Demand = request.RoutingDemand,
                        RequiresToolUse = !request.HostToolsWithheld,
                        RequiresVision = hasPlaintextImages,
                        EstimatedInputTokens = Math.Max(1000, (request.UserMessage?.Length ?? 0) / 3),
                        EstimatedOutputTokens = 2000,
                        AuditSessionId = request.ConversationId,
                        PersistAudit = true,
                    }, scoutToken).ConfigureAwait(false);

                    // The selected candidate leads; the remaining eligible
                    // candidates follow in ranked order.
                    var selectedForOrdering = scoutDecision.Selected;
                    // Ineligible candidates are dropped. An eligible selected candidate is moved
                    // to the front and excluded by reference from the rest, so it is not listed
                    // twice; if it is null or ineligible, ranked order is used as is.
                    IEnumerable<ModelScoutRankedCandidate> orderedScoutCandidates =
                        selectedForOrdering is not null && selectedForOrdering.IsEligible
                        ? new[] { selectedForOrdering }.Concat(scoutDecision.Candidates.Where(c => c.IsEligible && !ReferenceEquals(c, selectedForOrdering)))
                        : scoutDecision.Candidates.Where(c => c.IsEligible);
                    foreach (var candidate in orderedScoutCandidates)
                    {
                        var candidateProvider = candidate.Candidate.Provider;
                        var candidateModel = candidate.Candidate.Model;
                        var providerDisable = await GetProviderDisableReasonAsync(candidateProvider).ConfigureAwait(false);
                        // Numbering and priorities match the selector path. The counter is shared,
                        // but only one of the two paths runs per call.
                        routerCoveredScoutLanes++;
                        var isVenice = candidateProvider.Equals("Venice", StringComparison.OrdinalIgnoreCase);
                        AddLane(new AgentLane(
                            $"{ScoutLanePrefix}{routerCoveredScoutLanes}",
                            candidateProvider,
                            candidateModel)
                        {
                            Description = $"Model Scout #{routerCoveredScoutLanes}",
                            Priority = isVenice ? 90 + routerCoveredScoutLanes : 10 + routerCoveredScoutLanes,
                            PreferOnDecline = isVenice || IsReducedRefusalModel(candidateProvider, candidateModel),
                            ReducedRefusal = IsReducedRefusalModel(candidateProvider, candidateModel),
                            DisabledReason = providerDisable,
                            HealthKey = $"route:{candidateProvider}/{candidateModel}",
                        });
                        if (routerCoveredScoutLanes >= Math.Max(1, options.MaxScoutLanes)) break;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && scoutCts.IsCancellationRequested)
                {
                    _logger?.LogWarning("Model Scout lane ranking timed out after {TimeoutSeconds:0.##}s for {Conversation}; falling back to healthy configured providers.", options.InteractiveScoutTimeout.TotalSeconds, request.ConversationId);
                }
                catch (Exception exModelScout) when (exModelScout is not OperationCanceledException)
                {
                    _logger?.LogDebug(exModelScout, "Model Scout could not rank lanes for {Conversation}; falling back to healthy configured providers.", request.ConversationId);
                }
            }
        }

        // Fallback discovery still runs after an override pin or scout lanes were added. Only an
        // unresolved router lane, disabled discovery or a missing settings provider stops it.
        if (!routerCouldNotResolveFunctionLanes && options.EnableProviderFallbackDiscovery && settingsProvider is not null)
        {
                try
            {
                // Settings are read again here rather than taken from the cache built at the start
                // of the call.
                var allSettings = await settingsProvider.GetAllProviderSettingsAsync().ConfigureAwait(false);
                // A null routing interactivity counts as interactive here unless the unattended
                // flag is set.
                var interactiveFallback = !request.UnattendedAgentTurn
                    && request.RoutingInteractivity != LlmInteractivity.Unattended;
                // Interactive turns put subscription-CLI providers first, remote providers next
                // and local providers last, then order by Priority and name; unattended turns sort
                // only by Priority and name. E.g. on an interactive turn a CLI provider at
                // priority 50 precedes a remote one at priority 1.
                var orderedFallbacks = interactiveFallback
                    ? allSettings.OrderBy(r => SubscriptionCliCatalog.IsSubscriptionCliProvider(r.ProviderName) ? 0 : LlmProviderLocalityPolicy.IsLocalProviderName(r.ProviderName) ? 2 : 1).ThenBy(r => r.Priority).ThenBy(r => r.ProviderName, StringComparer.OrdinalIgnoreCase)
                    : allSettings.OrderBy(r => r.Priority).ThenBy(r => r.ProviderName, StringComparer.OrdinalIgnoreCase);
                // Counts only rows that become lanes, so skipped rows leave no gaps in fallback
                // names.
                var fallbackLaneCount = 0;
                foreach (var row in orderedFallbacks)
                {
                    // Unlike the gated lanes above, unusable fallback providers are skipped
                    // outright rather than listed as unavailable.
                    if (!row.IsEnabled || row.DisabledByHealthCheck)
                        continue;
                    if (providerRegistry is not null && providerRegistry.GetProvider(row.ProviderName) is null)
                        continue;

                    var fallbackProvider = row.ProviderName;
                    var subscriptionCliFallback = SubscriptionCliCatalog.IsSubscriptionCliProvider(fallbackProvider);
                    // Both local providers and the named provider family count as local here,
                    // which exempts them from the key check and from frontier defaults.
                    var localOrOllamaFallback = LlmProviderLocalityPolicy.IsLocalProviderName(fallbackProvider)
                                                || OllamaProviderFamily.IsOllamaFamily(fallbackProvider);
                    // Applies the key check only to API-key providers, and only when a key
                    // provider is registered; without one, such providers are treated as usable.
                    if (!subscriptionCliFallback && !localOrOllamaFallback && apiKeyProvider is not null)
                    {
                        var hasKey = await apiKeyProvider.HasApiKeyAsync(fallbackProvider).ConfigureAwait(false);
                        if (!hasKey)
                            continue;
                    }

                    // A configured default model wins after trimming. Otherwise interactive remote
                    // turns try the frontier default, then the subscription-CLI default, then the
                    // general provider default; local providers and unattended turns skip the
                    // frontier step.
                    var fallbackModel = string.IsNullOrWhiteSpace(row.DefaultModel)
                        ? (interactiveFallback && !localOrOllamaFallback
                            ? ModelDefaults.Frontier(fallbackProvider)
                                ?? SubscriptionCliCatalog.DefaultModelForProvider(fallbackProvider)
                                ?? ModelDefaults.ForProvider(fallbackProvider)
                            : SubscriptionCliCatalog.DefaultModelForProvider(fallbackProvider)
                                ?? ModelDefaults.ForProvider(fallbackProvider))
                        : row.DefaultModel!.Trim();

                    // Rows with no resolvable model are skipped without using up a fallback
                    // number.
                    if (string.IsNullOrWhiteSpace(fallbackModel))
                        continue;

                    fallbackLaneCount++;
                // Fallback lane n gets 50+n, or 120+n for the name-matched provider, which places
                // it after the ordinary fallbacks; e.g. the second fallback gets 52, or 122.
                var isVenice = fallbackProvider.Equals("Venice", StringComparison.OrdinalIgnoreCase);
                AddLane(new AgentLane($"{FallbackLanePrefix}{fallbackLaneCount}", fallbackProvider, fallbackModel)
                {
                    Description = isVenice
                        ? "Venice API (reduced-refusal fallback)"
                        : $"Configured fallback ({fallbackProvider})",
                    Priority = isVenice ? 120 + fallbackLaneCount : 50 + fallbackLaneCount,
                    PreferOnDecline = isVenice || IsReducedRefusalModel(fallbackProvider, fallbackModel),
                    ReducedRefusal = IsReducedRefusalModel(fallbackProvider, fallbackModel),
                    HealthKey = $"route:{fallbackProvider}/{fallbackModel}",
                });
                }
            }
            catch (Exception exFallback) when (exFallback is not OperationCanceledException)
            {
                // A failure partway through the loop keeps the fallback lanes already added.
                _logger?.LogDebug(exFallback, "Could not append fallback provider lanes for {Conversation}.", request.ConversationId);
            }
        }

// Profile and override lanes always win over ranked routes when priorities tie.

        var orderedLanes = lanes.OrderBy(l => l.Priority).ToList();
        // The default lane is the first one without a disabled reason, else the first lane even if
        // unavailable, and null when no source produced a lane. MaxLanesPerRequest is raised to at
        // least 1. The health scope uses the override or resolved profile id in hyphenated form.
        return new AgentLaneSet
        {
            Lanes = orderedLanes,
            DefaultLane = orderedLanes.FirstOrDefault(l => l.DisabledReason is null)?.Name
                ?? orderedLanes.FirstOrDefault()?.Name,
            HandOffOnRefusal = options.HandOffOnRefusal,
            MaxLanesPerRequest = Math.Max(1, options.MaxLanesPerRequest),
            UnavailableLaneCooldown = options.UnavailableLaneCooldown,
            HealthScope = requestedProfileId is { } pid ? $"profile:{pid:D}" : "profile:default",
        };
    }

    /// <summary>
    /// True for the name-matched provider whatever the model, or for any model whose name contains
    /// either marker substring, compared case-insensitively. A blank model name matches only
    /// through the provider.
    /// </summary>
    internal static bool IsReducedRefusalModel(string providerName, string modelName)
    {
        return providerName.Equals("Venice", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(modelName)
                && (modelName.Contains("uncensored", StringComparison.OrdinalIgnoreCase)
                    || modelName.Contains("abliterated", StringComparison.OrdinalIgnoreCase)));
    }
}
