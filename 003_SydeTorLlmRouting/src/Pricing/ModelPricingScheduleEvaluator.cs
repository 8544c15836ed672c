/*
 * Works out the dollar cost of one model call by finding per-1K input and output rates and cache
 * multipliers, then pricing each class of token. The overloads that take a model key first look up
 * the provider pack and model facts through TryFindPackSchedule, then hand off to the overloads
 * that take a pack. CalculateCost calls Resolve with the summed input count, and Resolve applies
 * three steps in a fixed order: the context tier replaces the rates, the off-peak multipliers
 * scale them, and the cache multipliers come from a fallback chain. The class keeps no state of
 * its own; it only reads the shared ProviderPackCatalog, and passing utcNow makes the off-peak
 * result repeatable.
 */
namespace SydeTor.LlmRouting.Pricing;

using SydeTor.LlmRouting.ProviderPacks;

/// <summary>
/// Resolves effective per-token pricing from the model's rate schedule: context-length tier
/// (by input token count), time-based off-peak discount, and caching share multipliers.
/// Schedule data lives in the model's provider pack JSON — this class provides the evaluation logic.
/// </summary>
public static class ModelPricingScheduleEvaluator
{
    /// <summary>
    /// Fallback cache-read multiplier when the model and pack both omit an explicit value.
    /// Anthropic-class economics (10% of base input cost) — a deliberate economic assumption, NOT a
    /// measured loyalty-marginal discount. Authoritative per-model values (DeepSeek 2%, Gemini
    /// implicit 10% / explicit 25%, OpenAI omitted to avoid overstating discounts) should be
    /// carried on the ProviderModelFacts directly.
    /// </summary>
    public static readonly decimal FallbackCacheReadMultiplier = 0.10m;

    /// <summary>
    /// Fallback cache-creation multiplier when the model and pack both omit an explicit value.
    /// Anthropic-class economics (125% of base input cost for write tokens) — a deliberate economic
    /// assumption, NOT a measured loyalty-marginal premium (DeepSeek/Gemini facts set 1.00 — no
    /// write premium). Authoritative per-model values should be carried on the ProviderModelFacts.
    /// </summary>
    public static readonly decimal FallbackCacheCreationMultiplier = 1.25m;

    /// <summary>
    /// Resolves the effective schedule for a model, given the base rates from caller config.
    /// Returns adjusted input/output costs per 1K tokens and cache multipliers.
    /// </summary>
    public static EffectiveSchedule Resolve(
        string modelKey,
        decimal baseInputCostPer1K,
        decimal baseOutputCostPer1K,
        int totalInputTokens,
        bool useLongCacheTtl = false,
        DateTime? utcNow = null)
    {
        // A failed lookup leaves both pack and facts null, so the call below still prices the
        // model, using the base rates and the fallback cache multipliers.
        TryFindPackSchedule(modelKey, out var directPack, out var facts);

        return Resolve(directPack, facts, baseInputCostPer1K, baseOutputCostPer1K, totalInputTokens, useLongCacheTtl, utcNow);
    }

    /// <summary>
    /// Takes pack and facts directly, which lets callers price a model without a catalog lookup.
    /// </summary>
    public static EffectiveSchedule Resolve(
        DirectApiProviderPack? directPack,
        ProviderModelFacts? facts,
        decimal baseInputCostPer1K,
        decimal baseOutputCostPer1K,
        int totalInputTokens,
        bool useLongCacheTtl = false,
        DateTime? utcNow = null)
    {
        var inputCost = baseInputCostPer1K;
        var outputCost = baseOutputCostPer1K;

        // 1. Context-length tier — highest applicable tier by input token count.
        var tiers = facts?.ContextPricingTiers;
        if (tiers is { Count: > 0 })
        {
            ProviderContextPriceTier? applicable = null;
            foreach (var tier in tiers)
            {
                // The last matching tier in list order wins, so this picks the highest tier only
                // if tiers are listed by ascending MinInputTokens; for tiers at 0 and 128000, an
                // input of 200000 tokens selects the 128000 tier.
                if (totalInputTokens >= tier.MinInputTokens)
                    applicable = tier;
            }

            // When every tier's minimum is above the input count, the base rates from the caller
            // stay in force.
            if (applicable is not null)
            {
                // A tier replaces the base rates outright rather than scaling them, so the
                // caller's base rates are ignored once any tier applies.
                inputCost = applicable.InputCostPer1K;
                outputCost = applicable.OutputCostPer1K;
            }
        }

        // 2. Time-based off-peak schedule.
        var offPeakSchedule = facts?.OffPeakSchedule;
        if (offPeakSchedule is not null)
        {
            // The hour is read from the DateTime exactly as given, so a supplied utcNow is assumed
            // to be UTC already.
            var now = utcNow ?? DateTime.UtcNow;
            if (IsInOffPeakWindow(offPeakSchedule, now.Hour))
            {
                // The discount multiplies whatever rate the tier step left, so a tiered rate of 4
                // per 1K with a 0.5 multiplier becomes 2.
                inputCost *= offPeakSchedule.InputMultiplier;
                outputCost *= offPeakSchedule.OutputMultiplier;
            }
        }

        // 3. Cache multipliers — from ProviderModelFacts, pack default, or the named fallbacks above.
        // These fallbacks are Anthropic-class ECONOMIC ASSUMPTIONS (0.10 read / 1.25 create), NOT
        // measured loyalty-marginal discount/premium. Providers whose read token IS the base input
        // rate x1.00, or whose fallback would silently mislabel a discount they don't actually
        // charge (e.g. OpenAI-family anchors leaking the Anthropic 90% claim), must set the
        // authoritative per-model value on the facts rather than rely on this chain.
        var cacheReadMultiplier = facts?.CacheReadMultiplier
            ?? directPack?.DefaultCacheReadMultiplier
            ?? FallbackCacheReadMultiplier;

        // With the long TTL, the long-specific values from the facts and then the pack are tried
        // first, and the code falls back to the ordinary creation values before the fixed
        // fallback.
        var cacheCreationMultiplier = useLongCacheTtl
            ? (facts?.LongCacheCreationMultiplier
                ?? directPack?.DefaultLongCacheCreationMultiplier
                ?? facts?.CacheCreationMultiplier
                ?? directPack?.DefaultCacheCreationMultiplier
                ?? FallbackCacheCreationMultiplier)
            : (facts?.CacheCreationMultiplier
                ?? directPack?.DefaultCacheCreationMultiplier
                ?? FallbackCacheCreationMultiplier);

        return new EffectiveSchedule(inputCost, outputCost, cacheReadMultiplier, cacheCreationMultiplier);
    }

    /// <summary>
    /// Computes USD cost for a single LLM call with cache-aware pricing.
    /// Input tokens are classified as: fresh (full rate), cache-read (discounted), cache-creation (premium).
    /// </summary>
    public static decimal CalculateCost(
        string modelKey,
        decimal baseInputCostPer1K,
        decimal baseOutputCostPer1K,
        int freshInputTokens,
        int cacheReadTokens,
        int cacheCreationTokens,
        int outputTokens,
        bool useLongCacheTtl = false,
        DateTime? utcNow = null)
    {
        TryFindPackSchedule(modelKey, out var directPack, out var facts);

        return CalculateCost(directPack, facts, baseInputCostPer1K, baseOutputCostPer1K,
            freshInputTokens, cacheReadTokens, cacheCreationTokens, outputTokens, useLongCacheTtl, utcNow);
    }

    public static decimal CalculateCost(
        DirectApiProviderPack? directPack,
        ProviderModelFacts? facts,
        decimal baseInputCostPer1K,
        decimal baseOutputCostPer1K,
        int freshInputTokens,
        int cacheReadTokens,
        int cacheCreationTokens,
        int outputTokens,
        bool useLongCacheTtl = false,
        DateTime? utcNow = null)
    {
        // Cached tokens count toward the tier threshold too, so a call with mostly cache reads can
        // still land in a higher context tier.
        var totalInputTokens = freshInputTokens + cacheReadTokens + cacheCreationTokens;
        var schedule = Resolve(directPack, facts, baseInputCostPer1K, baseOutputCostPer1K,
            totalInputTokens, useLongCacheTtl, utcNow);

        var freshCost = (decimal)freshInputTokens / 1000m * schedule.InputCostPer1K;
        // Cache-read and cache-creation tokens are priced off the already tiered and discounted
        // input rate. For example, at 3 per 1K input and 15 per 1K output, with 2000 fresh, 10000
        // read at 0.10, 1000 created at 1.25 and 500 output tokens, the parts are 6 + 3 + 3.75 +
        // 7.5 = 20.25.
        var cacheReadCost = (decimal)cacheReadTokens / 1000m * schedule.InputCostPer1K * schedule.CacheReadMultiplier;
        var cacheCreationCost = (decimal)cacheCreationTokens / 1000m * schedule.InputCostPer1K * schedule.CacheCreationMultiplier;
        var outputCost = (decimal)outputTokens / 1000m * schedule.OutputCostPer1K;

        return freshCost + cacheReadCost + cacheCreationCost + outputCost;
    }

    /// <summary>
    /// The end hour is exclusive. When start equals end, the wrapping branch is taken and every
    /// hour counts as off-peak.
    /// </summary>
    internal static bool IsInOffPeakWindow(ProviderOffPeakPricing schedule, int utcHour)
    {
        if (schedule.StartHourUtc < schedule.EndHourUtc)
            return utcHour >= schedule.StartHourUtc && utcHour < schedule.EndHourUtc;

        // Wrapping overnight window (e.g. 22-11 wraps midnight)
        return utcHour >= schedule.StartHourUtc || utcHour < schedule.EndHourUtc;
    }

    /// <summary>
    /// Finds the direct-API pack and model facts for a model from the pack catalog.
    /// </summary>
    private static void TryFindPackSchedule(
        string? modelKey,
        out DirectApiProviderPack? directPack,
        out ProviderModelFacts? facts)
    {
        // Both outputs are cleared first so that every early return leaves them in a defined
        // state.
        directPack = null;
        facts = null;

        if (string.IsNullOrWhiteSpace(modelKey))
            return;

        var normalized = modelKey.Trim();

        // Vendor-qualified key (e.g. "anthropic:claude-opus-4-7"): route the lookup to that
        // vendor's own pack — the tag source of truth for default_direct_api_endpoint selection.
        // Without this, the bare prefix scan below would let e.g. "deepseek-v4-pro" under tag
        // "anthropic" resolve DeepSeek's pack facts while ModelRegistry.ResolveProviderName still
        // routes to Anthropic's endpoint — silently mis-pricing the cost cap.
        string? forcedProviderName = null;
        var bareModel = normalized;
        var colonIdx = normalized.IndexOf(':');
        // A colon at index 0 is not treated as a tag. If the tag names no pack, or a pack without
        // a direct API, bareModel keeps the whole key, colon included, for the scans below.
        if (colonIdx > 0 && ProviderPackCatalog.TryGet(normalized[..colonIdx].Trim(), out var tagPack)
            && tagPack?.DirectApi is not null)
        {
            forcedProviderName = tagPack.ProviderName;
            bareModel = normalized[(colonIdx + 1)..].Trim();
        }

        // Known-tag route: look up the requested vendor's own pack directly.
        if (forcedProviderName is not null && ProviderPackCatalog.TryGet(forcedProviderName, out var vendorPack)
            && vendorPack?.DirectApi is { } vendorDirect)
        {
            // With a known tag, the lookup stops here even when no facts match, so the scans below
            // never swap in another vendor's facts; the pack's own defaults then supply the cache
            // multipliers.
            directPack = vendorDirect;
            facts = ResolveModelFacts(vendorDirect, bareModel);
            return;
        }

        // Unqualified-key fallback scan. Exact facts only: runtime-bridge map names
        // (PricingAliases) and vendor date-suffixed model IDs (catalog prefixes like
        // "gpt-5.5-pro" owning "gpt-5.5-pro-2026-04-23"). The raw ModelPrefix + "-" join
        // stays ONLY as a last-resort prefix NAME discovery: SLM aliases like "gemma4-26b"
        // name the same model family (prefix "gemma4-26b-a4b-it") but their facts live in
        // source_aliases — that is a lookup normalization to the exact source id, never a
        // guessed per-model specialization.
        foreach (var doc in ProviderPackCatalog.GetDirectApiPacks())
        {
            var direct = doc.DirectApi!;
            // Packs are checked in catalog order, and the first pack holding exact or aliased
            // facts for the model wins.
            var residentFacts = ResolveModelFacts(direct, bareModel);
            if (residentFacts is not null)
            {
                directPack = direct;
                facts = residentFacts;
                return;
            }
        }

        // The second pass runs only when no pack holds facts for the model, and it matches
        // prefixes without regard to case.
        foreach (var doc in ProviderPackCatalog.GetDirectApiPacks())
        {
            var direct = doc.DirectApi!;
            if (direct.CatalogModelPrefixes.Any(prefix =>
                    bareModel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                || bareModel.StartsWith(doc.ModelPrefix + "-", StringComparison.OrdinalIgnoreCase))
            {
                // Only the pack is set here and facts stay null, so tiers and off-peak pricing are
                // skipped and only the pack's default cache multipliers apply.
                directPack = direct;
                return;
            }
        }
    }

    private static ProviderModelFacts? ResolveModelFacts(DirectApiProviderPack direct, string model)
    {
        if (direct.ModelFacts.TryGetValue(model, out var exact))
            return exact;

        // An alias is followed by exactly one hop, and it yields facts only if its target id is
        // itself a key in ModelFacts.
        if (direct.PricingAliases.TryGetValue(model, out var sourceId)
            && direct.ModelFacts.TryGetValue(sourceId, out var aliased))
            return aliased;

        return null;
    }

    /// <summary>
    /// Effective schedule resolved for a specific call context.
    /// </summary>
    public sealed record EffectiveSchedule(
        decimal InputCostPer1K,
        decimal OutputCostPer1K,
        decimal CacheReadMultiplier,
        decimal CacheCreationMultiplier);
}
