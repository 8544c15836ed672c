/*
 * Derives the settings for a locally managed model server from measured memory and installed model
 * sizes, and sorts stored models into protected and deletable sets. ComputePlan turns a hardware
 * budget into an OllamaServingTuningPlan, which callers turn into environment variables, a
 * fingerprint or a summary line. GetEmbeddingPlacement decides whether an embedding model should
 * be split between GPU and CPU. PlanUnusedModelCleanup walks the installed inventory and uses
 * IsPinnedEmbeddingModel and SameOllamaModel to protect the pinned embedder and the active model.
 * The remaining models and their reclaimable byte total form the cleanup plan.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// Concrete serving settings SydeTor applies to the Ollama process it manages.
/// </summary>
public sealed record OllamaServingTuningPlan(
    int MaxLoadedModels,
    int NumParallel,
    int ContextLength,
    string KvCacheType,
    bool FlashAttention,
    string KeepAlive,
    double EffectiveMemoryBudgetGb,
    double EstimatedWeightsGb,
    double EstimatedKvCacheGb,
    string Rationale)
{
    public const string EnvMaxLoadedModels = "OLLAMA_MAX_LOADED_MODELS";
    public const string EnvNumParallel = "OLLAMA_NUM_PARALLEL";
    public const string EnvContextLength = "OLLAMA_CONTEXT_LENGTH";
    public const string EnvKvCacheType = "OLLAMA_KV_CACHE_TYPE";
    public const string EnvFlashAttention = "OLLAMA_FLASH_ATTENTION";
    public const string EnvKeepAlive = "OLLAMA_KEEP_ALIVE";

    /// <summary>
    /// Keys match case-insensitively, and numbers are written with the invariant culture so that
    /// digits never carry locale-specific separators.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToEnvironmentVariables() => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [EnvMaxLoadedModels] = MaxLoadedModels.ToString(System.Globalization.CultureInfo.InvariantCulture),
        [EnvNumParallel] = NumParallel.ToString(System.Globalization.CultureInfo.InvariantCulture),
        [EnvContextLength] = ContextLength.ToString(System.Globalization.CultureInfo.InvariantCulture),
        [EnvKvCacheType] = KvCacheType,
        [EnvFlashAttention] = FlashAttention ? "true" : "false",
        [EnvKeepAlive] = KeepAlive,
    };

    /// <summary>Stable identity of the serving settings.</summary>
    public string Fingerprint =>
        $"v1|max={MaxLoadedModels}|np={NumParallel}|ctx={ContextLength}|kv={KvCacheType}|fa={(FlashAttention ? 1 : 0)}|ka={KeepAlive}";

    /// <summary>
    /// Integer division truncates the context, so 32768 shows as "32k" and 6000 would show as "5k".
    /// </summary>
    public string Summary =>
        $"max {MaxLoadedModels} models, {NumParallel} parallel slot{(NumParallel == 1 ? "" : "s")}, "
        + $"{ContextLength / 1024}k ctx, {KvCacheType} KV, keep-alive {KeepAlive}";
}

/// <summary>One locally stored Ollama model, with a reason when cleanup must skip it.</summary>
public sealed record OllamaCleanupCandidate(
    string Name,
    string Digest,
    long SizeBytes,
    bool IsProtected,
    string ProtectionReason);

/// <summary>Split of the installed Ollama artifacts for explicit cleanup.</summary>
public sealed record OllamaUnusedModelCleanupPlan(
    IReadOnlyList<OllamaCleanupCandidate> ProtectedModels,
    IReadOnlyList<OllamaCleanupCandidate> UnusedModels,
    long ReclaimableBytes);

public static class OllamaServingTuningPolicy
{
    /// <summary>Active local LLM plus pinned semantic-search embedder — never more.</summary>
    public const int TwoModelResidentCap = 2;

    public const string DefaultKvCacheType = "q8_0";
    public const string DefaultKeepAlive = "30m";

    /// <summary>
    /// One GiB in bytes, used to convert every byte size into GiB for the memory arithmetic.
    /// </summary>
    private const double BytesPerGiB = 1024d * 1024d * 1024d;
    private const double DefaultEmbeddingAllowanceGb = 1.5;
    private const double MinHeadroomGb = 6;
    private const double MaxHeadroomGb = 24;
    /// <summary>
    /// Ordered from largest to smallest, so the first tier that fits is the largest affordable
    /// context.
    /// </summary>
    private static readonly int[] ContextTiers = [131_072, 65_536, 32_768, 16_384, 8_192, 4_096];

    /// <summary>
    /// Returns a split placement only when the embedding model fits partly but not wholly in the
    /// GPU budget. Otherwise it returns null. Example: 12 GiB GPU, 7 GiB chat, 4 GiB embedder with
    /// 32 layers gives a budget of 2.15 GiB, (2.15-1)*32/4 = 9.2, so 8 GPU layers.
    /// </summary>
    public static OllamaEmbeddingPlacement? GetEmbeddingPlacement(
        long gpuBytes, long chatArtifactBytes, long embeddingArtifactBytes, int embeddingLayers, int hostRamBudgetGb, int processors)
    {
        // Host RAM must hold the embedder, rounded up to whole GiB, plus 4 GiB. Non-positive sizes
        // or fewer than 2 layers also rule out a split.
        if (gpuBytes <= 0 || chatArtifactBytes <= 0 || embeddingArtifactBytes <= 0 || embeddingLayers < 2
            || hostRamBudgetGb < Math.Ceiling(embeddingArtifactBytes / BytesPerGiB) + 4)
        {
            return null;
        }
        var embeddingBudget = gpuBytes - chatArtifactBytes - 2.85 * BytesPerGiB;
        // A budget at or above the embedder size means it fits entirely, so no split is needed.
        if (embeddingBudget <= 0 || embeddingBudget >= embeddingArtifactBytes) return null;

        // Layers are allotted in proportion to the budget left after holding back one further GiB.
        var gpuLayers = (int)(Math.Max(0, embeddingBudget - BytesPerGiB) * embeddingLayers / embeddingArtifactBytes);
        // The count is rounded down to a multiple of 4 and capped at 16.
        gpuLayers = Math.Min(16, gpuLayers / 4 * 4);
        // Zero layers or all layers on the GPU are not a split, so the result is null.
        if (gpuLayers <= 0 || gpuLayers >= embeddingLayers) return null;
        return new OllamaEmbeddingPlacement(gpuLayers, Math.Clamp(processors / 2, 1, 8));
    }

    /// <summary>
    /// Derives one coherent serving envelope from measured RAM/VRAM and installed
    /// model sizes. Unified-memory hosts size against the host-safe share of RAM;
    /// discrete GPUs are bounded by both that share and the usable VRAM.
    /// The KV cost per 1k tokens per slot is estimated from the active model's size.
    /// </summary>
    public static OllamaServingTuningPlan ComputePlan(OllamaServingHardwareBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);

        // Any reported RAM below 8 GiB is treated as 8 GiB.
        var totalRam = Math.Max(8, budget.TotalRamGb);
        // The host keeps 20% of RAM, bounded to 6–24 GiB. For example, 16 GiB gives 6, 32 GiB
        // gives 6.4 and 256 GiB gives 24.
        var hostReserve = Math.Clamp(totalRam * 0.20, MinHeadroomGb, MaxHeadroomGb);
        var hostCeiling = Math.Max(4, totalRam - hostReserve);

        double usableForServing;
        if (budget.IsUnifiedMemory)
        {
            usableForServing = hostCeiling;
        }
        else
        {
            var vram = budget.PrimaryGpuVramGb;
            // The pattern match rejects both a null and a zero VRAM value, so those cases fall
            // back to the host ceiling.
            if (vram is > 0)
            {
                // Driver reserve: 12% of VRAM within a 1.5–4 GiB band.
                var vramHeadroom = Math.Clamp(vram.Value * 0.12, 1.5, 4.0);
                // For example, 24 GiB of VRAM loses 2.88 GiB of headroom, giving min(host ceiling,
                // 21.12).
                usableForServing = Math.Min(hostCeiling, Math.Max(4, vram.Value - vramHeadroom));
            }
            else
            {
                usableForServing = hostCeiling;
            }
        }

        // An unknown active model size is guessed as 45% of usable memory, capped at 20 GiB.
        var activeModelGb = budget.ActiveModelSizeBytes > 0
            ? budget.ActiveModelSizeBytes / BytesPerGiB
            : Math.Min(usableForServing * 0.45, 20);
        // Weights plus resident runtime overhead.
        var embeddingGb = budget.EmbeddingModelSizeBytes > 0
            ? Math.Max(0.5, budget.EmbeddingModelSizeBytes / BytesPerGiB + 0.5)
            : DefaultEmbeddingAllowanceGb;
        const double overheadGb = 1.5;
        var weightsReservationGb = activeModelGb + embeddingGb + overheadGb;
        // At least 1 GiB is kept for KV even when the weights alone exceed usable memory.
        var remainingForKvGb = Math.Max(1, usableForServing - weightsReservationGb);

        // The KV cost is 0.45% of the model size, clamped to 0.06–0.24 GiB. An 8 GiB model hits
        // the 0.06 floor, and a 40 GiB model gives 0.18.
        var kvGbPer1kTokenPerSlot = Math.Clamp(activeModelGb * 0.0045, 0.06, 0.24);

        var trained = budget.ActiveModelTrainedContextTokens is > 0
            ? budget.ActiveModelTrainedContextTokens!.Value
            : 131_072;
        // An unknown trained context defaults to 128k, and the context is never set above 128k.
        var maxContext = Math.Min(trained, 131_072);

        // A second parallel slot is considered only with at least 48 GiB usable.
        var maxSlots = usableForServing >= 48 ? 2 : 1;
        var chosenSlots = 1;
        var chosenContext = 8_192;
        var found = false;

        // More slots are tried first, so any fit with two slots wins over a larger context with
        // one slot.
        for (var slots = maxSlots; slots >= 1 && !found; slots--)
        {
            // Two slots are accepted only with at least 32k context each.
            var floorFor = slots > 1 ? 32_768 : 4_096;
            foreach (var tier in ContextTiers)
            {
                if (tier > maxContext || tier < floorFor) continue;
                // Example: 21.12 usable, 8 GiB model and 1.5 GiB default embedder leave 10.12 GiB.
                // 128k at 0.06 costs 7.68, so one slot at 128k is chosen.
                var kvGb = EstimateKvGb(slots, tier, kvGbPer1kTokenPerSlot);
                if (kvGb <= remainingForKvGb)
                {
                    chosenSlots = slots;
                    chosenContext = tier;
                    found = true;
                    break;
                }
            }
        }

        // When no tier fits, the plan uses one slot at 8k, or the trained context if that is
        // smaller.
        if (!found)
        {
            chosenSlots = 1;
            chosenContext = Math.Min(maxContext, 8_192);
        }

        // KV is recomputed for the final choice so the rationale and the plan report the same
        // figure.
        var finalKv = EstimateKvGb(chosenSlots, chosenContext, kvGbPer1kTokenPerSlot);
        var budgetText =
            $"Sized for {usableForServing:0.0} GiB usable memory ({activeModelGb:0.0} GiB active LLM + {embeddingGb:0.0} GiB embedding, ~{finalKv:0.0} GiB q8_0 KV across "
            + $"{chosenSlots} slot{(chosenSlots == 1 ? "" : "s")} at {chosenContext / 1024}k ctx).";

        // The memory figures are rounded to one decimal. The rounding affects only the reported
        // values, not the choices made above.
        return new OllamaServingTuningPlan(
            MaxLoadedModels: TwoModelResidentCap,
            NumParallel: chosenSlots,
            ContextLength: chosenContext,
            KvCacheType: DefaultKvCacheType,
            FlashAttention: true,
            KeepAlive: DefaultKeepAlive,
            EffectiveMemoryBudgetGb: Math.Round(usableForServing, 1),
            EstimatedWeightsGb: Math.Round(activeModelGb + embeddingGb, 1),
            EstimatedKvCacheGb: Math.Round(finalKv, 1),
            Rationale: budgetText);
    }

    /// <summary>
    /// Selects disposables from the installed Ollama inventory. The pinned embedder
    /// and the active local LLM are protected.
    /// </summary>
    public static OllamaUnusedModelCleanupPlan PlanUnusedModelCleanup(
        IEnumerable<OllamaInstalledModel> installedModels,
        string? activeLocalModel,
        string? pinnedEmbeddingModel,
        string? pinnedEmbeddingDigest = null)
    {
        ArgumentNullException.ThrowIfNull(installedModels);
        // The pinned digest is normalized once here and reused for every model.
        var pinnedDigest = NormalizeDigestHex(pinnedEmbeddingDigest);
        var protectedModels = new List<OllamaCleanupCandidate>();
        var unusedModels = new List<OllamaCleanupCandidate>();

        // Models are listed largest first, with ties ordered by name ignoring case, so both lists
        // come out in a stable order.
        foreach (var model in installedModels.OrderByDescending(static m => m.SizeBytes).ThenBy(static m => m.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Every matching reason is collected, so a model that is both the embedder and the
            // active LLM lists both reasons.
            List<string> protections = [];
            if (IsPinnedEmbeddingModel(model, pinnedEmbeddingModel, pinnedDigest))
            {
                protections.Add("Pinned embedding model (required by the semantic search database)");
            }
            if (!string.IsNullOrWhiteSpace(activeLocalModel) && SameOllamaModel(model.Name, activeLocalModel))
            {
                protections.Add("Active local LLM");
            }

            if (protections.Count > 0)
            {
                protectedModels.Add(new OllamaCleanupCandidate(model.Name, model.Digest, model.SizeBytes, true,
                    string.Join("; ", protections)));
            }
            else
            {
                unusedModels.Add(new OllamaCleanupCandidate(model.Name, model.Digest, model.SizeBytes, false, null));
            }
        }

        // Negative sizes count as zero in the reclaimable total.
        return new OllamaUnusedModelCleanupPlan(protectedModels, unusedModels,
            unusedModels.Sum(static m => Math.Max(0L, m.SizeBytes)));
    }

    /// <summary>
    /// Returns true when the installed artifact matches SydeTor's pinned embedder
    /// by model name or, when both are known, by digest.
    /// </summary>
    public static bool IsPinnedEmbeddingModel(OllamaInstalledModel model, string? pinnedEmbeddingModel, string? normalizedPinnedDigest = null)
    {
        // A name match is checked first. The digest is compared only when both the model and the
        // caller supply one.
        ArgumentNullException.ThrowIfNull(model);
        if (!string.IsNullOrWhiteSpace(pinnedEmbeddingModel) && SameOllamaModel(model.Name, pinnedEmbeddingModel))
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(normalizedPinnedDigest)
            && !string.IsNullOrWhiteSpace(model.Digest)
            && string.Equals(NormalizeDigestHex(model.Digest), NormalizeDigestHex(normalizedPinnedDigest), StringComparison.Ordinal))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Trims, lowercases and strips a leading "sha256:", so "SHA256:AB" becomes "ab". Blank input
    /// gives null.
    /// </summary>
    private static string? NormalizeDigestHex(string? digest)
    {
        if (string.IsNullOrWhiteSpace(digest)) return null;
        var normalized = digest.Trim().ToLowerInvariant();
        return normalized.StartsWith("sha256:", StringComparison.Ordinal)
            ? normalized["sha256:".Length..]
            : normalized;
    }

    /// <summary>
    /// Compares the keys that ManagedOllamaArtifact.ModelKey gives for each name, ignoring case. A
    /// blank name never matches anything.
    /// </summary>
    private static bool SameOllamaModel(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        return string.Equals(
            ManagedOllamaArtifact.ModelKey(left),
            ManagedOllamaArtifact.ModelKey(right),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: 2 slots at 32768 tokens and 0.12 GiB per 1k tokens gives 2 × 32 × 0.12 = 7.68 GiB.
    /// </summary>
    private static double EstimateKvGb(int parallelSlots, int contextLength, double kvGbPer1kTokensPerSlot) =>
        parallelSlots * (contextLength / 1024.0) * kvGbPer1kTokensPerSlot;
}
