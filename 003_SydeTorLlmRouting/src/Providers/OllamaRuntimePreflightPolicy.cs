/*
 * Turns one observed resource snapshot into an assessment with five results: a blocked flag and
 * its reason, an optional context-token cap, an optional longer header timeout, and advisory
 * messages. Evaluate runs its checks in a fixed order: context cap, Flash Attention warning,
 * memory block, VRAM contention, cold-load timeout. Once the memory block fires, the contention
 * warning and the timeout are skipped. ResolveSafeDefaultContextTokens supplies the hardware cap
 * and prefers discrete GPU VRAM over system RAM.
 */
using System;
using System.Collections.Generic;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Pure policy for the Ollama resource preflight (no IO, no Ollama calls).
///
/// Decision rules:
///  1. A requested model larger than the machine's usable memory blocks the request.
///  2. Loaded-model conflict and a disabled Flash Attention only warn; a large cold load
///     gets an extended header timeout.
///  3. Context cap is derived from machine hardware and the server's context length —
///     never from a built-in per-model list.
/// Every decision is backed by observed snapshot data.
/// </summary>
public static class OllamaRuntimePreflightPolicy
{
    /// <summary>
    /// Header timeout, in seconds, for cold loads that are large or whose size is unknown.
    /// </summary>
    private const int ColdLoadHeaderTimeoutSeconds = 120;

    /// Model image size at or above which a cold load gets the extended header timeout.
    private const long LargeColdLoadThresholdBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Evaluates the resource snapshot.</summary>
    public static OllamaRuntimePreflightAssessment Evaluate(OllamaRuntimePreflightSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var recommendations = new List<string>();
        int? cappedLoadTokens = null;
        int? extendedHeaderTimeoutSeconds = null;
        var isOverloaded = false;
        string? blockingReason = null;

        // A cap applies only when both the hardware default and the server context length are
        // known and the server's is larger. For example, a 12 GB GPU gives 8192, so a server
        // context of 32768 is capped to 8192.
        var hardwareSafeDefault = ResolveSafeDefaultContextTokens(snapshot);
        if (hardwareSafeDefault is { } safeDefault &&
            snapshot.ServerContextLength is { } serverCtx &&
            serverCtx > safeDefault)
        {
            cappedLoadTokens = safeDefault;
            recommendations.Add(
                $"Ollama's default Context Length is {serverCtx:N0} on this machine's hardware, " +
                $"which can exhaust GPU memory and freeze the system. Lanverel is capping initial requests " +
                $"to {safeDefault:N0} tokens; lower Context Length in Ollama Settings to {safeDefault:N0} or less.");
        }

        // A null FlashAttention value means unknown and never warns. Otherwise this fires for a
        // 1–16 GB GPU or for a server context above 8192.
        if (snapshot.FlashAttention == false &&
            (snapshot.GpuVramGb is > 0 and <= 16 ||
             (snapshot.ServerContextLength ?? 0) > 8192))
            recommendations.Add(
                "Ollama has Flash Attention disabled (OLLAMA_FLASH_ATTENTION=false). " +
                "Enabling OLLAMA_FLASH_ATTENTION=1 and OLLAMA_KV_CACHE_TYPE=q8_0 in Ollama reduces KV cache memory usage.");

        // 1) Resident totals cannot fit in this device's usable memory.
        if (!snapshot.RequestedModelAlreadyLoaded &&
            snapshot.RequestedModelBytes is { } reqBytes &&
            reqBytes > 0 &&
            snapshot.TotalRamGb > 0)
        {
            // Counts 85% of RAM plus 85% of discrete VRAM; on Apple Silicon VRAM is not added. For
            // example, 16 GB RAM plus an 8 GB GPU gives about 20.4 GiB, so a 22 GiB model is
            // blocked.
            var usableBytes =
                (long)(snapshot.TotalRamGb * 0.85 * 1073741824.0) +
                (snapshot.IsAppleSilicon ? 0L : (long)(Math.Max(0, snapshot.GpuVramGb) * 0.85 * 1073741824.0));
            var requestedWillExceedUsableMemory = reqBytes > usableBytes;
            if (requestedWillExceedUsableMemory)
            {
                isOverloaded = true;
                // The GPU part of the message appears only when VRAM was counted in the usable
                // total above.
                var totalMemoryDetail = snapshot.GpuVramGb > 0 && !snapshot.IsAppleSilicon
                    ? $" + {snapshot.GpuVramGb} GB GPU"
                    : string.Empty;
                blockingReason =
                    $"Ollama model '{snapshot.Model}' ({reqBytes / 1073741824.0:F1} GB) exceeds this computer's usable memory ({snapshot.TotalRamGb} GB RAM{totalMemoryDetail}). Loading it in Ollama would cause severe swap thrashing and freeze the system. Choose a smaller model in Ollama or Lanverel settings.";
            }
        }

        // 2) Requested plus already-loaded models exceed the GPU's usable VRAM.
        if (!isOverloaded &&
            !snapshot.RequestedModelAlreadyLoaded &&
            snapshot.GpuVramGb > 0 &&
            !snapshot.IsAppleSilicon &&
            snapshot.RequestedModelBytes is { } gpuReqBytes &&
            gpuReqBytes > 0 &&
            snapshot.LoadedOtherModelsVramBytes > 0)
        {
            // Keep ~1.5 GiB off the top for KV/scratch, framework, and the OS.
            var usableVram = Math.Max(
                0L,
                (snapshot.GpuVramGb * 1073741824L) - 1536L * 1024 * 1024);
            // With an 8 GB GPU, usable VRAM is 6.5 GiB, so a 4 GiB model plus 3 GiB already loaded
            // (7 GiB) only adds a warning and does not block.
            var vramRequired = gpuReqBytes + snapshot.LoadedOtherModelsVramBytes;
            var vramOversubscribed = vramRequired > usableVram;
            if (vramOversubscribed)
            {
                var usableVramGb = usableVram / 1073741824.0;
                recommendations.Add(
                    $"Ollama already has {snapshot.LoadedOtherModelsVramBytes / 1073741824.0:F1} GB loaded on your {snapshot.GpuVramGb} GB GPU; adding '{snapshot.Model}' ({gpuReqBytes / 1073741824.0:F1} GB) exceeds ~{usableVramGb:F1} GB usable VRAM, so Ollama may evict and reload models between embeddings and chat.");
            }
        }

        // Applies when the size is null or at least 4 GiB. A known size of 0 bytes gets no
        // extension.
        if (!isOverloaded &&
            !snapshot.RequestedModelAlreadyLoaded &&
            (snapshot.RequestedModelBytes is not { } coldReqBytes ||
             coldReqBytes >= LargeColdLoadThresholdBytes))
        {
            extendedHeaderTimeoutSeconds = ColdLoadHeaderTimeoutSeconds;
        }

        // Falls back to the current time when the snapshot carries no observation time.
        return new OllamaRuntimePreflightAssessment(
            isOverloaded,
            blockingReason,
            cappedLoadTokens,
            extendedHeaderTimeoutSeconds,
            recommendations,
            snapshot.ObservedAtUtc ?? DateTime.UtcNow);
    }

    /// <summary>
    /// Returns null when neither GPU VRAM nor RAM is known, and then Evaluate applies no cap.
    /// </summary>
    private static int? ResolveSafeDefaultContextTokens(OllamaRuntimePreflightSnapshot snapshot)
    {
        if (snapshot.GpuVramGb > 0 && !snapshot.IsAppleSilicon)
        {
            return snapshot.GpuVramGb switch
            {
                <= 8 => 4096,
                <= 16 => 8192,
                <= 24 => 16384,
                _ => 32768
            };
        }

        // Apple Silicon and machines without a discrete GPU use RAM tiers, which are twice the GPU
        // thresholds. For example, 64 GB RAM gives 16384.
        if (snapshot.TotalRamGb > 0)
        {
            return snapshot.TotalRamGb switch
            {
                <= 16 => 4096,
                <= 32 => 8192,
                <= 64 => 16384,
                _ => 32768
            };
        }

        return null;
    }
}
