/*
 * Works out a candidate model's reasoning effort and matching effort variant, then derives from
 * them the rejection reason, capability score, cost and output-token estimate that a router
 * compares. ResolveTargetEffort feeds ResolveVariant, and the resulting variant (possibly null) is
 * passed to the other public methods. Model ids may end in an "@effort" suffix, which is stripped
 * before provider-pack catalog lookups and warm-route matching. The class holds no state, so calls
 * may come in any order.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Services;

public static class ModelScoutEffortPolicy
{
    /// <summary>
    /// Blank or whitespace input becomes null, so every caller treats "no effort" the same way; "
    /// High " becomes "high".
    /// </summary>
    public static string? NormalizeEffort(string? effort)
    {
        return string.IsNullOrWhiteSpace(effort) ? null : effort.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The effort is chosen in this order: the request's explicit effort, then the model's "@"
    /// suffix, then the candidate's own ReasoningEffort.
    /// </summary>
    public static string? ResolveTargetEffort(
        ModelScoutRecommendationRequest request,
        ModelScoutCandidate candidate)
    {
        var requested = NormalizeEffort(request.RequestedReasoningEffort);
        if (requested is not null)
        {
            return requested;
        }

        var atIndex = candidate.Model.LastIndexOf('@');
        // Both bounds must hold, so a leading or trailing '@' is ignored: "base@high" yields
        // "high", while "base@" falls through to candidate.ReasoningEffort.
        if (atIndex > 0 && atIndex < candidate.Model.Length - 1)
        {
            return NormalizeEffort(candidate.Model[(atIndex + 1)..]);
        }

        return NormalizeEffort(candidate.ReasoningEffort);
    }

    public static ModelScoutEffortVariantEvidence? ResolveVariant(
        ModelScoutRecommendationRequest request,
        ModelScoutCandidate candidate)
    {
        var variants = candidate.EffortVariants;
        if (variants is null || variants.Count == 0)
        {
            return null;
        }

        var target = ResolveTargetEffort(request, candidate);
        if (target is null)
        {
            return null;
        }

        // The exact lookup uses the dictionary's own comparer. The scan below normalizes each key,
        // so a stored key " High " still matches the target "high".
        if (variants.TryGetValue(target, out var exact))
        {
            return exact;
        }

        foreach (var variant in variants)
        {
            if (string.Equals(NormalizeEffort(variant.Key), target, StringComparison.OrdinalIgnoreCase))
            {
                return variant.Value;
            }
        }

        return null;
    }

    public static string? RejectionReason(
        ModelScoutRecommendationRequest request,
        ModelScoutCandidate candidate,
        ModelScoutEffortVariantEvidence? variant)
    {
        // A requested effort is rejected only when the catalog declares efforts for this provider
        // and model. Unknown providers and undeclared models accept any effort.
        var requested = NormalizeEffort(request.RequestedReasoningEffort);
        if (requested is not null
            && TryGetDeclaredEfforts(candidate.Provider, candidate.Model, out var declared)
            && !declared.Contains(requested, StringComparer.OrdinalIgnoreCase))
        {
            return $"reasoning effort '{requested}' is not supported by {candidate.Provider}/{candidate.Model}";
        }

        // An estimated variant is rejected only if it actually carries a score. With no score,
        // EffectiveCapabilityScore falls back to the candidate's own score.
        if (variant is not null
            && variant.IsEstimated
            && request.RequireMeasuredCapabilityScore
            && variant.CapabilityScore is not null)
        {
            return "a measured capability score is required; estimated effort-variant scores are not admissible";
        }

        return null;
    }

    public static decimal EffectiveCapabilityScore(
        ModelScoutCandidate candidate,
        ModelScoutEffortVariantEvidence? variant)
    {
        return variant?.CapabilityScore ?? candidate.CapabilityScore;
    }

    public static bool MatchesWarmRoute(ModelScoutWarmRoute? warm, ModelScoutCandidate? candidate)
    {
        if (warm is null || candidate is null)
        {
            return false;
        }

        if (!candidate.Provider.Equals(warm.Provider, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var candidateBase = StripEffortSuffix(candidate.Model);
        var warmBase = StripEffortSuffix(warm.Model);
        // Comparing the stripped bases lets a warm "base@high" route match a "base@low" candidate
        // from the same provider.
        return candidate.Model.Equals(warm.Model, StringComparison.OrdinalIgnoreCase)
            || candidateBase.Equals(warmBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike ResolveTargetEffort, this also strips a trailing '@': "m@" becomes "m". A leading '@'
    /// leaves the id unchanged.
    /// </summary>
    private static string StripEffortSuffix(string model)
    {
        var atIndex = model.LastIndexOf('@');
        return atIndex > 0 ? model[..atIndex] : model;
    }

    public static decimal? EffectiveCost(
        ModelScoutRecommendationRequest request,
        ModelScoutCandidate candidate,
        ModelScoutEffortVariantEvidence? variant)
    {
        // Precedence: local or subscription candidates cost nothing. Next comes the warm-route
        // cache split, then the variant's explicit cost, then the variant multiplier on per-1K
        // rates, then the multiplier on the base cost. Last comes the candidate's cost, which may
        // be null.
        if (candidate.IsLocal || candidate.IsSubscription)
        {
            return 0m;
        }

        var warm = request.WarmRoute;
        if (warm is not null
            && warm.EstimatedCachedInputTokens > 0
            && (request.EstimatedInputTokens > 0 || request.EstimatedOutputTokens > 0)
            && MatchesWarmRoute(warm, candidate)
            && candidate.InputCostPer1K.HasValue
            && candidate.OutputCostPer1K.HasValue)
        {
            var freshInputPer1K = candidate.InputCostPer1K.Value;
            var outputPer1K = candidate.OutputCostPer1K.Value;
            var cacheReadMultiplier = ResolveCacheReadMultiplier(candidate.Provider, candidate.Model);

            var estimatedInput = Math.Max(0, request.EstimatedInputTokens);
            // Capping cached tokens at the estimated input keeps freshInput non-negative. Example:
            // 10,000 input tokens of which 6,000 are cached, a 0.003 input rate, a 0.10
            // multiplier, and 1,000 output tokens at ×2 with a 0.015 rate. This gives 0.012 +
            // 0.0018 + 0.03 = 0.0438.
            var cached = Math.Min(estimatedInput, warm.EstimatedCachedInputTokens);
            var freshInput = estimatedInput - cached;
            // A missing or non-positive multiplier counts as 1, so output tokens are priced
            // unchanged.
            var reasoningMultiplier = variant?.ReasoningOutputMultiplier is > 0
                ? variant.ReasoningOutputMultiplier.Value
                : 1m;
            return freshInput / 1000m * freshInputPer1K
                + cached / 1000m * freshInputPer1K * cacheReadMultiplier
                + Math.Max(0, request.EstimatedOutputTokens) * reasoningMultiplier / 1000m * outputPer1K;
        }

        // This is reached only when the warm-route branch did not apply, so a matching warm route
        // overrides the variant's own cost estimate.
        if (variant?.EstimatedCostUsd is { } costed)
        {
            return costed;
        }

        if (variant?.ReasoningOutputMultiplier is > 0
            && candidate.InputCostPer1K is { } inF
            && candidate.OutputCostPer1K is { } outF)
        {
            var reasoningMultiplier = variant.ReasoningOutputMultiplier.Value;
            return Math.Max(0, request.EstimatedInputTokens) / 1000m * inF
                + Math.Max(0, request.EstimatedOutputTokens) * reasoningMultiplier / 1000m * outF;
        }

        if (variant?.ReasoningOutputMultiplier is > 0 && candidate.EstimatedCostUsd is { } baseCost)
        {
            // The whole base cost, input included, is scaled by the output multiplier.
            return baseCost * variant.ReasoningOutputMultiplier.Value;
        }

        return candidate.EstimatedCostUsd;
    }

    /// <summary>
    /// The provider's prompt-cache read discount relative to the fresh input
    /// rate, taken from the provider pack. Absent an explicit model fact it
    /// falls back to the pack's direct-API default, and finally a conservative
    /// 0.10 — never an assumption of free cached reads.
    /// </summary>
    private static decimal ResolveCacheReadMultiplier(string provider, string model)
    {
        var fallback = 0.10m;
        if (ProviderPackCatalog.TryGetModelFacts(provider, StripEffortSuffix(model), out var facts)
            && facts?.CacheReadMultiplier is { } modelMultiplier)
        {
            fallback = modelMultiplier;
        }
        else if (ProviderPackCatalog.TryGet(provider, out var pack)
            && pack?.DirectApi?.DefaultCacheReadMultiplier is { } packDefault)
        {
            fallback = packDefault;
        }

        // The clamp keeps cached reads between free and full price, so a pack value of 1.5 becomes
        // 1. A model-level fact always wins over the pack default.
        return Math.Clamp(fallback, 0m, 1m);
    }

    public static int EffectiveEstimatedOutputTokens(
        int requestedOutputTokens,
        ModelScoutEffortVariantEvidence? variant)
    {
        // The result is never below 1, even for zero or negative requests.
        var requested = Math.Max(1, requestedOutputTokens);
        if (variant?.ReasoningOutputMultiplier is not > 0)
        {
            return requested;
        }

        // Example: 333 tokens × 1.5 = 499.5, which rounds up to 500. The cap before the cast keeps
        // huge products from overflowing int.
        var estimated = requested * variant.ReasoningOutputMultiplier.Value;
        if (estimated >= int.MaxValue)
        {
            return int.MaxValue;
        }

        return Math.Max(1, (int)Math.Ceiling(estimated));
    }

    private static bool TryGetDeclaredEfforts(
        string provider,
        string model,
        out IReadOnlyList<string> efforts)
    {
        // Assigned first so the out value is an empty list on every false return.
        efforts = Array.Empty<string>();
        if (!ProviderPackCatalog.TryGet(provider, out var pack) || pack is null)
        {
            return false;
        }

        var atIndex = model.LastIndexOf('@');
        var baseModel = atIndex > 0 ? model[..atIndex] : model;

        if (pack.ModelReasoningEfforts.Count > 0)
        {
            // An exact base-model key wins. Otherwise the first key, in enumeration order, that
            // prefixes the base model is used. Empty lists are skipped.
            if (pack.ModelReasoningEfforts.TryGetValue(baseModel, out var direct) && direct.Count > 0)
            {
                efforts = direct;
                return true;
            }

            foreach (var prefix in pack.ModelReasoningEfforts)
            {
                if (baseModel.StartsWith(prefix.Key, StringComparison.OrdinalIgnoreCase) && prefix.Value.Count > 0)
                {
                    efforts = prefix.Value;
                    return true;
                }
            }
        }

        // The subscription CLI's efforts apply to every model of the provider when no model entry
        // matched. Returning false tells RejectionReason that nothing is declared.
        var subscription = pack.SubscriptionCli;
        if (subscription?.ReasoningEfforts is { Count: > 0 })
        {
            efforts = subscription.ReasoningEfforts;
            return true;
        }

        return false;
    }
}
