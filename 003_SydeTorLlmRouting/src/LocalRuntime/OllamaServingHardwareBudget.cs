namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>
/// Measured memory of the machine and sizes of the models it serves, the input to
/// OllamaServingTuningPolicy.ComputePlan. Sizes of zero and a null VRAM mean unknown.
/// </summary>
public sealed record OllamaServingHardwareBudget(
    double TotalRamGb,
    bool IsUnifiedMemory,
    double? PrimaryGpuVramGb,
    long ActiveModelSizeBytes,
    long EmbeddingModelSizeBytes,
    int? ActiveModelTrainedContextTokens);
