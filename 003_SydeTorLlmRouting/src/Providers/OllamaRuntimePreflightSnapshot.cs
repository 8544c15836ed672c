/*
 * An immutable positional record with value equality, whose nullable members allow any setting or
 * size to be absent from a reading.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SydeTor.LlmRouting.Providers;

public sealed record OllamaRuntimePreflightSnapshot(
    string Model,
    long? RequestedModelBytes,
    bool RequestedModelAlreadyLoaded,
    long LoadedOtherModelsVramBytes,
    int? ServerContextLength,
    bool? FlashAttention,
    string KvCacheType,
    int? NumParallel,
    int? MaxLoadedModels,
    int GpuVramGb,
    int TotalRamGb,
    int AvailableRamGb,
    bool IsAppleSilicon,
    DateTime? ObservedAtUtc = null);
