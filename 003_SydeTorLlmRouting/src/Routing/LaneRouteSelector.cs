/*
 * Chooses an ordered list of model routes for one work lane, using a runtime inventory and a model
 * catalog. Select turns away embedding requests. A request that names both a provider and a model
 * goes through a fixed chain of checks: the route is admitted as the only candidate, or the first
 * check it fails is returned. Any other request goes to automatic selection, which filters
 * inventory rows, sorts the survivors into lane-specific buckets with tie-breakers, and keeps a
 * de-duplicated top slice. Tier, route kind and subscription weight come first from the catalog,
 * then from provider packs, then from name heuristics.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Routing;

/// <summary>
/// Deterministic ranking over <see cref="LaneAvailableModel"/> inventory for one work lane.
/// </summary>
public sealed class LaneRouteSelector : ILaneRouteSelector
{
    /// <summary>
    /// Entry point. An override is honoured only when both its provider and its model are
    /// non-blank; an override object with either part blank falls through to automatic selection.
    /// </summary>
    public LaneRouteSelectionResult Select(
        LaneRouteSelectionRequest request,
        ModelCatalogDocument catalog,
        IReadOnlyList<LaneAvailableModel> inventory)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(inventory);

        // Embedding is refused before any override is looked at, so even an explicit embedding
        // pick yields PolicyBlocked.
        if (request.Lane == LlmWorkLane.Embedding)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = "Embedding requests use the pinned local embedding model rather than chat lane routing.",
            };
        }

        var explicitOverride = request.ExplicitOverride;
        if (explicitOverride is not null
            && !string.IsNullOrWhiteSpace(explicitOverride.Provider)
            && !string.IsNullOrWhiteSpace(explicitOverride.Model))
        {
            return SelectExplicit(request, catalog, inventory, explicitOverride);
        }

        return SelectAutomatic(request, catalog, inventory);
    }

    /// <summary>
    /// Validates one named route in a fixed order: provider present, enabled, signed in, catalog
    /// block, local install, memory, privacy, vision, tools, context, frontier. The first failing
    /// check decides the failure kind and message. A success returns exactly one candidate with
    /// failover disabled, so callers do not silently swap in another model.
    /// </summary>
    private static LaneRouteSelectionResult SelectExplicit(
        LaneRouteSelectionRequest request,
        ModelCatalogDocument catalog,
        IReadOnlyList<LaneAvailableModel> inventory,
        LlmLaneRouteOverride target)
    {
        var provider = target.Provider.Trim();
        var model = target.Model.Trim();
        var catalogEntry = catalog.Find(provider, model);
        // Provider and model are matched case-insensitively after trimming both sides, so " Foo "
        // in inventory matches "foo" in the override.
        var match = inventory.FirstOrDefault(item =>
            string.Equals(item.Provider?.Trim(), provider, StringComparison.OrdinalIgnoreCase)
            && string.Equals(item.Model?.Trim(), model, StringComparison.OrdinalIgnoreCase));
        // When the exact model is not listed, any row for the same provider stands in. Its
        // enabled, signed-in and memory flags then act as provider-level facts for a model that
        // may be cloud-hosted and never enumerated.
        var providerRow = match
            ?? inventory.FirstOrDefault(item => string.Equals(item.Provider?.Trim(), provider, StringComparison.OrdinalIgnoreCase));

        // No row at all for the provider is reported as ProviderDisabled, the same kind as an
        // explicitly turned-off provider.
        if (providerRow is null)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.ProviderDisabled,
                FailureMessage = $"{SubscriptionCliCatalog.FriendlyProviderName(provider)} is not available or is turned off.",
            };
        }

        // The provider's own block detail, when present, replaces the generic message. The sign-in
        // check below follows the same pattern.
        if (!providerRow.IsEnabled)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.ProviderDisabled,
                FailureMessage = string.IsNullOrWhiteSpace(providerRow.ProviderBlockDetail)
                    ? $"{SubscriptionCliCatalog.FriendlyProviderName(provider)} is turned off."
                    : providerRow.ProviderBlockDetail,
            };
        }

        if (!providerRow.IsAuthenticated)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.NotAuthenticated,
                FailureMessage = string.IsNullOrWhiteSpace(providerRow.ProviderBlockDetail)
                    ? $"{SubscriptionCliCatalog.FriendlyProviderName(provider)} needs sign-in or an API key."
                    : providerRow.ProviderBlockDetail,
            };
        }

        // A catalog block applies only when a catalog entry exists. Unknown models are not blocked
        // by the catalog.
        if (catalogEntry is not null && catalogEntry.Blocked)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = string.IsNullOrWhiteSpace(catalogEntry.BlockReason)
                    ? $"{provider}/{model} is blocked by the website model catalog."
                    : catalogEntry.BlockReason,
            };
        }

        var routeKind = ResolveRouteKind(provider, match?.RouteKind ?? providerRow.RouteKind, catalogEntry);
        // When the exact model row exists, its own IsLocal flag decides. Otherwise the provider
        // row's flag is used, or a route kind of "local".
        var isLocal = match?.IsLocal ?? providerRow.IsLocal || string.Equals(routeKind, "local", StringComparison.OrdinalIgnoreCase);
        var isLanNode = (match?.IsLanNode ?? providerRow.IsLanNode) || OllamaProviderFamily.IsLanNode(provider);

        // A local model must appear in inventory as the exact provider/model row. Cloud models are
        // allowed through on the provider row alone.
        if (isLocal && match is null)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.NoEligibleModels,
                FailureMessage = $"{provider}/{model} is not currently installed or reachable.",
            };
        }

        // The memory guard runs only for non-LAN local models with a positive catalog requirement
        // and a known positive free-memory figure. For example, a requirement of 24 with 16
        // available blocks the route, while a missing or zero figure skips the check.
        if (isLocal && !isLanNode && catalogEntry is not null
            && catalogEntry.RequiredMemoryGb > 0
            && providerRow.AvailableMemoryGb.HasValue
            && providerRow.AvailableMemoryGb.Value > 0
            && catalogEntry.RequiredMemoryGb > providerRow.AvailableMemoryGb.Value)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = $"{provider}/{model} requires about {catalogEntry.RequiredMemoryGb} GB of memory ({providerRow.AvailableMemoryGb.Value:F0} GB available).",
            };
        }

        if (request.PrivacyClass == LlmPrivacyClass.LocalOnly && !isLocal)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = $"{provider}/{model} is a cloud model and cannot be used for a LocalOnly request.",
            };
        }

        // Unlike automatic selection, an explicit pick fails here only on a definite false. An
        // unknown (null) vision capability is let through.
        var vision = MergeNullableCapability(match?.SupportsVision, catalogEntry?.SupportsVision);
        if (request.RequiresVision && vision == false)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = $"{provider}/{model} does not support vision inputs.",
            };
        }

        // Subscription CLI providers default to tool support when neither the inventory nor the
        // catalog says anything.
        var tools = MergeNullableCapability(
            match?.SupportsTools,
            catalogEntry?.SupportsTools,
            SubscriptionCliCatalog.IsSubscriptionCliProvider(provider) ? true : null);
        if (request.RequiresTools && tools == false)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = $"{provider}/{model} does not support tool calling.",
            };
        }

        var maxContext = ResolveMaxContext(match?.MaxContextTokens, catalogEntry?.MaxContextTokens);
        // The check applies only when both the requirement and the known window are positive. For
        // example, a window of 8,000 against a requirement of 32,000 fails, but an unknown window
        // passes.
        if (request.MinimumContextTokens is > 0 && maxContext is > 0 && maxContext < request.MinimumContextTokens)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.PolicyBlocked,
                FailureMessage = $"{provider}/{model} context window ({maxContext:N0} tokens) is smaller than required ({request.MinimumContextTokens:N0}).",
            };
        }

        var tier = ResolveTier(provider, model, routeKind, catalogEntry);
        // An empty settings dictionary is normalised to null so candidates carry either real
        // settings or none.
        var displaySettings = catalogEntry?.Settings is { Count: > 0 } s ? s : null;
        var candidate = new LaneRouteCandidate(
            provider,
            model,
            routeKind,
            tier,
            request.ExplicitOverrideIsUserChatPick
                ? "Explicit user chat pick"
                : $"Configured {FunctionLaneMap.DisplayName(request.Lane)} route",
            displaySettings);

        // Frontier is required for DeepWork or when the request asks for it, unless a one-time
        // degraded run is allowed. The automatic path applies the same rule.
        var frontierGated = (request.RequireFrontier || request.Lane == LlmWorkLane.DeepWork) && !request.AllowDegradedOnce;
        var admittedFrontier = IsAdmittedFrontierForExplicitPick(provider, model, tier, request.ExplicitOverrideIsUserChatPick);
        if (frontierGated && !admittedFrontier)
        {
            // On refusal, the picked route is still returned as BestAvailableFallback, alongside a
            // suggested stronger model from the same provider when one can be found.
            var suggested = FindSuggestedFrontierUpgrade(provider, catalog, inventory);
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.FrontierRequired,
                FailureMessage =
                    $"{SubscriptionCliCatalog.FriendlyProviderName(provider)} ({model}) does not meet the frontier requirement for {FunctionLaneMap.DisplayName(request.Lane)}.",
                BestAvailableFallback = candidate,
                SuggestedFrontierUpgrade = suggested,
            };
        }

        return new LaneRouteSelectionResult
        {
            Candidates = [candidate],
            AllowTransientFailover = false,
            FailureKind = LaneRouteFailureKind.None,
        };
    }

    /// <summary>
    /// Two passes over inventory. The first records which non-LAN local providers have an active
    /// default model. The second evaluates every usable row and uses that set so that each such
    /// provider offers only its active default. The survivors are ranked for the lane and trimmed
    /// to MaxCandidates, and failover between them is allowed.
    /// </summary>
    private static LaneRouteSelectionResult SelectAutomatic(
        LaneRouteSelectionRequest request,
        ModelCatalogDocument catalog,
        IReadOnlyList<LaneAvailableModel> inventory)
    {
        // Zero or negative MaxCandidates is treated as one, so a successful result always holds at
        // least one candidate.
        var maxCandidates = Math.Max(1, request.MaxCandidates);
        var evaluated = new List<EvaluatedCandidate>();
        var enabledLocalProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in inventory)
        {
            if (string.IsNullOrWhiteSpace(item.Provider) || string.IsNullOrWhiteSpace(item.Model)
                || !item.IsEnabled || !item.IsAuthenticated || item.IsInCooldown)
            {
                continue;
            }

            // This pass counts only rows flagged local in inventory. Route-kind-derived locality
            // is not considered until the second pass.
            var isLanNode = item.IsLanNode || OllamaProviderFamily.IsLanNode(item.Provider);
            if (!item.IsLocal || isLanNode || !item.IsActiveLocalDefault)
            {
                continue;
            }

            var catalogProbe = catalog.Find(item.Provider, item.Model);
            // A provider whose active default is catalog-blocked is left out of the set, so its
            // other local models remain eligible below.
            if (catalogProbe is { Blocked: true })
            {
                continue;
            }

            enabledLocalProviders.Add(item.Provider.Trim());
        }

        foreach (var item in inventory)
        {
            if (string.IsNullOrWhiteSpace(item.Provider) || string.IsNullOrWhiteSpace(item.Model)
                || !item.IsEnabled || !item.IsAuthenticated || item.IsInCooldown)
            {
                continue;
            }

            var catalogEntry = catalog.Find(item.Provider, item.Model);
            if (catalogEntry is { Blocked: true })
            {
                continue;
            }

            var routeKind = ResolveRouteKind(item.Provider, item.RouteKind, catalogEntry);
            var isLocal = item.IsLocal || string.Equals(routeKind, "local", StringComparison.OrdinalIgnoreCase);
            var isLanNode = item.IsLanNode || OllamaProviderFamily.IsLanNode(item.Provider);

            // For a provider with an active default, its other local models are dropped. Providers
            // without one keep all their local models, and the selection loop later trims them to
            // one.
            if (isLocal && !isLanNode && !item.IsActiveLocalDefault && enabledLocalProviders.Contains(item.Provider.Trim()))
            {
                continue;
            }

            if (request.PrivacyClass == LlmPrivacyClass.LocalOnly && !isLocal)
            {
                continue;
            }

            var vision = MergeNullableCapability(item.SupportsVision, catalogEntry?.SupportsVision);
            // Automatic selection demands a definite true for vision and tools, so unknown
            // capability excludes a model here. The explicit path would accept it.
            if (request.RequiresVision && vision != true)
            {
                continue;
            }

            var tools = MergeNullableCapability(
                item.SupportsTools,
                catalogEntry?.SupportsTools,
                SubscriptionCliCatalog.IsSubscriptionCliProvider(item.Provider) ? true : null);
            if (request.RequiresTools && tools != true)
            {
                continue;
            }

            var maxContext = ResolveMaxContext(item.MaxContextTokens, catalogEntry?.MaxContextTokens);
            if (request.MinimumContextTokens is > 0 && maxContext is > 0 && maxContext < request.MinimumContextTokens)
            {
                continue;
            }

            if (isLocal && !isLanNode && catalogEntry is not null
                && catalogEntry.RequiredMemoryGb > 0
                && item.AvailableMemoryGb.HasValue
                && item.AvailableMemoryGb.Value > 0
                && catalogEntry.RequiredMemoryGb > item.AvailableMemoryGb.Value)
            {
                continue;
            }

            // Background work on battery never runs on this machine's local models. LAN nodes and
            // cloud routes stay eligible.
            if (request.Lane == LlmWorkLane.Background && request.OnBatteryPower && isLocal && !isLanNode)
            {
                continue;
            }

            var tier = ResolveTier(item.Provider, item.Model, routeKind, catalogEntry);
            var subscriptionWeight = ResolveSubscriptionWeight(item.Provider, item.Model, catalogEntry);
            // Models absent from the catalog get priority 0, so they rank below any catalog entry
            // with positive priority.
            var priority = catalogEntry?.Priority ?? 0;
            evaluated.Add(new EvaluatedCandidate(item, routeKind, isLocal, tier, subscriptionWeight, priority, catalogEntry?.Settings));
        }

        if (evaluated.Count == 0)
        {
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.NoEligibleModels,
                FailureMessage = $"No enabled, reachable AI route satisfies {FunctionLaneMap.DisplayName(request.Lane)} right now.",
            };
        }

        var frontierRequired = (request.RequireFrontier || request.Lane == LlmWorkLane.DeepWork) && !request.AllowDegradedOnce;
        var candidatesForFrontier = frontierRequired
            ? evaluated.Where(candidate => candidate.Tier == LlmModelTier.Frontier).ToList()
            : evaluated;

        // When frontier is required but none survives, the best non-frontier choice is ranked from
        // all evaluated rows and returned as a fallback. First cannot throw here because evaluated
        // is non-empty.
        if (frontierRequired && candidatesForFrontier.Count == 0)
        {
            var bestFallback = RankForLane(request.Lane, evaluated)
                .Select(candidate => ToLaneCandidate(candidate, request.Lane))
                .First();
            return new LaneRouteSelectionResult
            {
                FailureKind = LaneRouteFailureKind.FrontierRequired,
                FailureMessage = $"No frontier AI model is available right now for {FunctionLaneMap.DisplayName(request.Lane)}.",
                BestAvailableFallback = bestFallback,
            };
        }

        var ranked = RankForLane(request.Lane, frontierRequired ? candidatesForFrontier : evaluated);
        var seenLocalProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selected = new List<LaneRouteCandidate>();

        foreach (var candidate in ranked)
        {
            // Duplicate provider/model pairs, after trimming and ignoring case, keep only their
            // first and best-ranked occurrence. The control character between the parts serves as
            // a separator.
            var signature = candidate.Item.Provider.Trim() + "\u001f" + candidate.Item.Model.Trim();
            if (!seenSignatures.Add(signature))
            {
                continue;
            }

            // Each non-LAN local provider contributes at most one candidate: its highest-ranked
            // model. Cloud and LAN routes can contribute several.
            if (candidate.IsLocal && !candidate.Item.IsLanNode && !OllamaProviderFamily.IsLanNode(candidate.Item.Provider))
            {
                if (!seenLocalProviders.Add(candidate.Item.Provider.Trim()))
                {
                    continue;
                }
            }

            selected.Add(ToLaneCandidate(candidate, request.Lane));
            if (selected.Count >= maxCandidates)
            {
                break;
            }
        }

        return new LaneRouteSelectionResult
        {
            Candidates = selected,
            AllowTransientFailover = true,
            FailureKind = LaneRouteFailureKind.None,
        };
    }

    /// <summary>
    /// Orders candidates with a lane-specific bucket first, then tie-breakers. Lower in-flight
    /// count, lower observed latency (unknown latency sorts last) and finally provider and model
    /// names keep the result deterministic. Lanes without a rule sort by priority, load and latency
    /// only, and exact ties keep inventory order because LINQ ordering is stable.
    /// </summary>
    private static IEnumerable<EvaluatedCandidate> RankForLane(LlmWorkLane lane, IEnumerable<EvaluatedCandidate> candidates)
    {
        return lane switch
        {
            LlmWorkLane.Background => candidates
                .OrderBy(candidate => BackgroundBucket(candidate))
                .ThenBy(candidate => candidate.SubscriptionWeight)
                .ThenByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.Item.InFlightCount)
                .ThenBy(candidate => candidate.Item.ObservedLatencyMs ?? double.MaxValue)
                .ThenBy(candidate => candidate.Item.Provider, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Item.Model, StringComparer.OrdinalIgnoreCase),
            LlmWorkLane.FrontDoor => candidates
                .OrderBy(candidate => ChatBucket(candidate))
                .ThenByDescending(candidate => IsSubscriptionDefaultAlias(candidate.Item.Provider, candidate.Item.Model))
                .ThenByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.SubscriptionWeight)
                .ThenBy(candidate => candidate.Item.InFlightCount)
                .ThenBy(candidate => candidate.Item.ObservedLatencyMs ?? double.MaxValue)
                .ThenBy(candidate => candidate.Item.Provider, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Item.Model, StringComparer.OrdinalIgnoreCase),
            LlmWorkLane.DeepWork => candidates
                .OrderBy(candidate => DeepBucket(candidate))
                .ThenByDescending(candidate => IsSubscriptionDefaultAlias(candidate.Item.Provider, candidate.Item.Model))
                .ThenByDescending(candidate => candidate.Tier)
                .ThenByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.Item.InFlightCount)
                .ThenBy(candidate => candidate.Item.ObservedLatencyMs ?? double.MaxValue)
                .ThenBy(candidate => candidate.Item.Provider, StringComparer.OrdinalIgnoreCase)
                .ThenBy(candidate => candidate.Item.Model, StringComparer.OrdinalIgnoreCase),
            _ => candidates
                .OrderByDescending(candidate => candidate.Priority)
                .ThenBy(candidate => candidate.Item.InFlightCount)
                .ThenBy(candidate => candidate.Item.ObservedLatencyMs ?? double.MaxValue),
        };
    }

    /// <summary>
    /// Buckets for background work, lowest first: local 0; subscription CLI that is economy tier or
    /// weight at most 1 → 1; API economy 2; CLI with weight at most 10 → 3; other API 4; heavier
    /// CLI 5. For example, a CLI model weighted 5 lands in 3, behind an economy API model.
    /// </summary>
    private static int BackgroundBucket(EvaluatedCandidate candidate)
    {
        if (candidate.IsLocal)
        {
            return 0;
        }

        if (IsSubscriptionCli(candidate.RouteKind))
        {
            if (candidate.Tier == LlmModelTier.Economy || candidate.SubscriptionWeight <= 1m)
            {
                return 1;
            }

            if (candidate.SubscriptionWeight <= 10m)
            {
                return 3;
            }

            return 5;
        }

        if (candidate.Tier == LlmModelTier.Economy)
        {
            return 2;
        }

        return 4;
    }

    /// <summary>
    /// Chat buckets: subscription CLI with weight at most 15 → 0, heavier CLI 1, cloud API 2, local
    /// 3. Local models are therefore the last resort for front-door chat.
    /// </summary>
    private static int ChatBucket(EvaluatedCandidate candidate)
    {
        if (IsSubscriptionCli(candidate.RouteKind))
        {
            return candidate.SubscriptionWeight <= 15m ? 0 : 1;
        }

        if (candidate.IsLocal)
        {
            return 3;
        }

        return 2;
    }

    /// <summary>
    /// Deep work prefers subscription CLI (0), then cloud API (1), then local (2), whatever the
    /// weight.
    /// </summary>
    private static int DeepBucket(EvaluatedCandidate candidate)
    {
        if (IsSubscriptionCli(candidate.RouteKind))
        {
            return 0;
        }

        if (candidate.IsLocal)
        {
            return 2;
        }

        return 1;
    }

    private static bool IsSubscriptionCli(string routeKind)
        => string.Equals(routeKind, "subscription-cli", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A route whose tier resolves to Frontier is always admitted. Configured (non-chat) overrides
    /// are admitted only on that basis.
    /// </summary>
    private static bool IsAdmittedFrontierForExplicitPick(
        string provider,
        string model,
        LlmModelTier tier,
        bool isUserChatPick)
    {
        if (tier == LlmModelTier.Frontier)
        {
            return true;
        }

        // User chat / tray picks are an explicit product choice: subscription CLI default aliases
        // count as acceptable frontier for "try my pick first" UX.
        return isUserChatPick
            && tier != LlmModelTier.Economy
            && IsSubscriptionDefaultAlias(provider, model);
    }

    /// <summary>
    /// True only for subscription CLI providers whose model, with any effort suffix removed, equals
    /// the provider's non-blank default model, compared ignoring case.
    /// </summary>
    private static bool IsSubscriptionDefaultAlias(string provider, string model)
    {
        if (!SubscriptionCliCatalog.IsSubscriptionCliProvider(provider))
        {
            return false;
        }

        var stripped = StripEffortSuffix(model);
        var defaultModel = SubscriptionCliCatalog.DefaultModelForProvider(provider);
        return !string.IsNullOrWhiteSpace(defaultModel)
            && string.Equals(stripped, defaultModel, StringComparison.OrdinalIgnoreCase);
    }

    private static string StripEffortSuffix(string model)
    {
        var trimmed = model.Trim();
        var at = trimmed.IndexOf('@');
        return at > 0 ? trimmed[..at].TrimEnd() : trimmed;
    }

    /// <summary>
    /// OpenRouter exposes several alias ids whose effective upstream family is not pinned in routing UI
    /// (rotating <c>~</c> hosts, cost-gated <c>:free</c> ids, and the dynamic <c>openrouter/auto</c> router).
    /// We prefer explicit named aliases for suggested frontier upgrades.
    /// </summary>
    private static bool IsUnreviewedAlias(string model)
        => model.StartsWith('~')
           || model.Contains(":free", StringComparison.OrdinalIgnoreCase)
           || model.Equals("openrouter/auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks for a frontier alternative from the same provider in three stages, stopping at the
    /// first hit. The stages are: usable inventory rows resolving to Frontier, highest catalog
    /// priority first; the provider pack's frontier default, unless it is an unreviewed alias or is
    /// catalog-blocked; and the highest-priority unblocked frontier catalog entry for the canonical
    /// provider name. Returns null when all three stages come up empty.
    /// </summary>
    private static LaneRouteCandidate? FindSuggestedFrontierUpgrade(
        string provider,
        ModelCatalogDocument catalog,
        IReadOnlyList<LaneAvailableModel> inventory)
    {
        // Pack and catalog-wide lookups use the canonical catalog name, while candidates still
        // carry the caller's provider string so they stay routable.
        var catalogProvider = OllamaProviderFamily.CanonicalCatalogName(provider);
        var catalogModels = catalog.Models ?? Array.Empty<ModelCatalogEntry>();
        var inventoryMatch = inventory
            .Where(i => i.IsEnabled && i.IsAuthenticated && !i.IsInCooldown
                        && !string.IsNullOrWhiteSpace(i.Model)
                        && string.Equals(i.Provider?.Trim(), provider, StringComparison.OrdinalIgnoreCase))
            .Select(i =>
            {
                var model = i.Model.Trim();
                var entry = catalog.Find(provider, model);
                if (entry is { Blocked: true })
                {
                    return null;
                }

                var routeKind = ResolveRouteKind(provider, i.RouteKind, entry);
                var tier = ResolveTier(provider, model, routeKind, entry);
                // The rejected pick resolves to a non-frontier tier through the same code, so it
                // can never suggest itself here.
                if (tier != LlmModelTier.Frontier)
                {
                    return null;
                }

                return new
                {
                    Candidate = new LaneRouteCandidate(
                        provider,
                        model,
                        routeKind,
                        tier,
                        "Available frontier model",
                        entry?.Settings is { Count: > 0 } s ? s : null),
                    Priority = entry?.Priority ?? 0,
                };
            })
            .Where(x => x is not null)
            .OrderByDescending(x => x!.Priority)
            .FirstOrDefault();

        if (inventoryMatch is not null)
        {
            return inventoryMatch.Candidate;
        }

        // Provider packs define the operator-recommended frontier default when it is reviewed and
        // not a rotating alias.
        if (ProviderPackCatalog.TryGet(catalogProvider, out ProviderPackDocument? pack)
            && !string.IsNullOrWhiteSpace(pack?.ModelDefaults?.Frontier)
            && !IsUnreviewedAlias(pack.ModelDefaults.Frontier))
        {
            var packFrontier = pack.ModelDefaults.Frontier;
            var entry = catalog.Find(catalogProvider, packFrontier);
            if (entry is null || !entry.Blocked)
            {
                // No inventory route kind is available for a pack default, so the catalog entry or
                // provider-based defaults decide it.
                var routeKind = ResolveRouteKind(provider, null, entry);
                return new LaneRouteCandidate(
                    provider,
                    packFrontier,
                    routeKind,
                    LlmModelTier.Frontier,
                    "Provider default frontier model",
                    entry?.Settings is { Count: > 0 } s ? s : null);
            }
        }

        // Catalog entries are matched on the canonical provider name, and aliases whose upstream
        // model can change are skipped.
        var catalogFrontier = catalogModels
            .Where(m => string.Equals(m.Provider, catalogProvider, StringComparison.OrdinalIgnoreCase)
                        && !m.Blocked
                        && m.Tier == LlmModelTier.Frontier
                        && !IsUnreviewedAlias(m.Model))
            .OrderByDescending(m => m.Priority)
            .FirstOrDefault();

        if (catalogFrontier is not null)
        {
            return new LaneRouteCandidate(
                provider,
                catalogFrontier.Model,
                catalogFrontier.RouteKind,
                catalogFrontier.Tier,
                "Catalog frontier model",
                catalogFrontier.Settings is { Count: > 0 } s2 ? s2 : null);
        }

        return null;
    }

    /// <summary>
    /// Route kind precedence is: a recognised catalog kind, then a recognised inventory kind, then
    /// "subscription-cli" for CLI providers, then "local" for the local provider family and two
    /// fixed local-app provider names. Anything else is "api".
    /// </summary>
    private static string ResolveRouteKind(string provider, string? inventoryRouteKind, ModelCatalogEntry? catalogEntry)
    {
        if (catalogEntry is not null && ModelCatalogRouteKind.IsKnown(catalogEntry.RouteKind))
        {
            return catalogEntry.RouteKind;
        }

        if (ModelCatalogRouteKind.IsKnown(inventoryRouteKind))
        {
            return inventoryRouteKind!;
        }

        if (SubscriptionCliCatalog.IsSubscriptionCliProvider(provider))
        {
            return "subscription-cli";
        }

        if (OllamaProviderFamily.IsOllamaFamily(provider)
            || string.Equals(provider, "LMStudio", StringComparison.OrdinalIgnoreCase)
            || string.Equals(provider, "LM Studio", StringComparison.OrdinalIgnoreCase))
        {
            return "local";
        }

        return "api";
    }

    /// <summary>
    /// Tier precedence is: a catalog entry's tier, then an exact match against the provider pack's
    /// economy or frontier default, then substring heuristics. Within each heuristic group, economy
    /// markers are tested before frontier markers, so a name containing both resolves to Economy.
    /// Unmatched names fall back to Local.
    /// </summary>
    internal static LlmModelTier ResolveTier(
        string provider,
        string model,
        string routeKind,
        ModelCatalogEntry? catalogEntry)
    {
        if (catalogEntry is not null)
        {
            return catalogEntry.Tier;
        }

        if (ProviderPackCatalog.TryGet(provider, out var pack) && pack is not null)
        {
            if (!string.IsNullOrWhiteSpace(pack.ModelDefaults.Economy)
                && string.Equals(model, pack.ModelDefaults.Economy, StringComparison.OrdinalIgnoreCase))
            {
                return LlmModelTier.Economy;
            }

            if (!string.IsNullOrWhiteSpace(pack.ModelDefaults.Frontier)
                && string.Equals(model, pack.ModelDefaults.Frontier, StringComparison.OrdinalIgnoreCase))
            {
                return LlmModelTier.Frontier;
            }
        }

        // For subscription CLI providers the default alias counts as Frontier ahead of any
        // substring test. Unrecognised CLI model names become Local rather than continuing to the
        // generic checks.
        if (SubscriptionCliCatalog.IsSubscriptionCliProvider(provider))
        {
            if (IsSubscriptionDefaultAlias(provider, model))
            {
                return LlmModelTier.Frontier;
            }
            if (model.Contains(":flash", StringComparison.OrdinalIgnoreCase)
                || model.Contains(":haiku", StringComparison.OrdinalIgnoreCase)
                || model.Contains("luna", StringComparison.OrdinalIgnoreCase)
                || model.Contains("-mini", StringComparison.OrdinalIgnoreCase)
                || model.Contains("-nano", StringComparison.OrdinalIgnoreCase))
            {
                return LlmModelTier.Economy;
            }

            if (model.Contains(":pro", StringComparison.OrdinalIgnoreCase)
                || model.Contains(":opus", StringComparison.OrdinalIgnoreCase)
                || model.Contains(":sonnet", StringComparison.OrdinalIgnoreCase)
                || model.Contains("fable", StringComparison.OrdinalIgnoreCase)
                || model.Contains("astra", StringComparison.OrdinalIgnoreCase)
                || model.Contains("sol", StringComparison.OrdinalIgnoreCase)
                || model.Contains("terra", StringComparison.OrdinalIgnoreCase))
            {
                return LlmModelTier.Frontier;
            }

            return LlmModelTier.Local;
        }

        // Local-route models that neither the catalog nor a pack classifies are always Local,
        // whatever their names contain.
        if (string.Equals(routeKind, "local", StringComparison.OrdinalIgnoreCase))
        {
            return LlmModelTier.Local;
        }

        if (model.Contains("mini", StringComparison.OrdinalIgnoreCase)
            || model.Contains("nano", StringComparison.OrdinalIgnoreCase)
            || model.Contains("flash", StringComparison.OrdinalIgnoreCase)
            || model.Contains("haiku", StringComparison.OrdinalIgnoreCase))
        {
            return LlmModelTier.Economy;
        }

        if (model.Contains("opus", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase)
            || model.Contains("/gpt-5", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("o3", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("o1", StringComparison.OrdinalIgnoreCase)
            || model.Contains("gemini-3", StringComparison.OrdinalIgnoreCase)
            || model.Contains("gemini-2.5-pro", StringComparison.OrdinalIgnoreCase)
            || model.Contains("grok-4", StringComparison.OrdinalIgnoreCase)
            || model.Contains("deepseek-r1", StringComparison.OrdinalIgnoreCase)
            || model.Contains("deepseek-reasoner", StringComparison.OrdinalIgnoreCase))
        {
            return LlmModelTier.Frontier;
        }

        return LlmModelTier.Local;
    }

    /// <summary>
    /// A positive catalog weight wins. Non-CLI providers weigh 0, which puts them first wherever
    /// weight is a tie-breaker. CLI providers fall back to the pack's capacity weight for the
    /// model.
    /// </summary>
    private static decimal ResolveSubscriptionWeight(string provider, string model, ModelCatalogEntry? catalogEntry)
    {
        if (catalogEntry is not null && catalogEntry.SubscriptionWeight > 0m)
        {
            return catalogEntry.SubscriptionWeight;
        }

        if (!SubscriptionCliProviders.IsSubscriptionCliProvider(provider))
        {
            return 0m;
        }

        return ProviderPackCatalog.ResolveSubscriptionCapacityWeight(provider, model);
    }

    /// <summary>
    /// Any definite false wins, then any definite true. When both are null, the CLI default
    /// applies. For example, (true, false) gives false, and (null, null, true) gives true.
    /// </summary>
    private static bool? MergeNullableCapability(bool? primary, bool? secondary, bool? defaultIfCli = null)
    {
        if (primary == false || secondary == false)
        {
            return false;
        }

        if (primary == true || secondary == true)
        {
            return true;
        }

        return defaultIfCli;
    }

    /// <summary>
    /// Non-positive values count as unknown. When both are known the smaller wins: (8000, 32000)
    /// gives 8000, (0, 32000) gives 32000, and (null, null) gives null, which disables the context
    /// check.
    /// </summary>
    private static int? ResolveMaxContext(int? runtimeContext, int? catalogContext)
    {
        int? a = runtimeContext is > 0 ? runtimeContext : null;
        int? b = catalogContext is > 0 ? catalogContext : null;
        return a.HasValue && b.HasValue ? Math.Min(a.Value, b.Value) : a ?? b;
    }

    private static LaneRouteCandidate ToLaneCandidate(EvaluatedCandidate candidate, LlmWorkLane lane)
    {
        return new LaneRouteCandidate(
            candidate.Item.Provider.Trim(),
            candidate.Item.Model.Trim(),
            candidate.RouteKind,
            candidate.Tier,
            "Automatic " + FunctionLaneMap.DisplayName(lane) + " choice",
            candidate.Settings is { Count: > 0 } s ? s : null);
    }

    /// <summary>
    /// Holds the values derived once per inventory row during filtering, so ranking and candidate
    /// building reuse them instead of resolving the catalog and packs again.
    /// </summary>
    private sealed record EvaluatedCandidate(
        LaneAvailableModel Item,
        string RouteKind,
        bool IsLocal,
        LlmModelTier Tier,
        decimal SubscriptionWeight,
        int Priority,
        IReadOnlyDictionary<string, JsonElement>? Settings);
}
