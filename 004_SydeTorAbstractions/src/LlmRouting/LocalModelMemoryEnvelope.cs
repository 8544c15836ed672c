/*
 * Estimates the host memory a local model needs from the size of its file on disk, in whole GiB.
 * It also gives the headroom left above the file and a fixed 2 GiB runtime reserve. For example, a
 * 38 GiB file needs 61 GiB, which leaves 21 GiB of headroom.
 */
using System;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Host-sized defaults for runtimes whose model catalog does not provide a model memory requirement.
/// </summary>
public static class LocalModelMemoryEnvelope
{
    public const long BytesPerGiB = 1024L * 1024L * 1024L;
    public const long RuntimeReserveBytes = 2L * BytesPerGiB;

    /// <summary>
    /// Conservative host-memory requirement for artifact-on-disk models. A 38 GiB 31B Q4_K_M artifact has
    /// needed 55-64 GiB; a 0.6 GiB 0.6B artifact is admitted on a 16 GiB host.
    /// </summary>
    public static int RequiredMemoryGb(long artifactBytes)
    {
        // Zero or negative sizes give no requirement, and the headroom is then also zero.
        if (artifactBytes <= 0) return 0;
        // The size rounds up with a floor of 1 GiB, so 0.6 GiB becomes 1 and 38 GiB stays 38.
        var artifactGb = Math.Max(1, (int)Math.Ceiling(artifactBytes / (double)BytesPerGiB));
        // 38 gives ceil(57) + 4 = 61. Small files hit the floor: 1 gives 2 + 4 = 6, which is
        // raised to 8.
        return Math.Max(8, (int)Math.Ceiling(artifactGb * 1.5) + 4);
    }

    /// <summary>Estimated KV/cache/runtime headroom above the artifact bytes.</summary>
    public static long KvCacheBudgetBytes(long artifactBytes) =>
        artifactBytes > 0
            ? Math.Max(0L, RequiredMemoryGb(artifactBytes) * BytesPerGiB - artifactBytes - RuntimeReserveBytes)
            : 0L;
}
