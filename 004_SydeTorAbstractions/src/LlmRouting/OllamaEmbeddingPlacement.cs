namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Per-request placement state: the number of GPU layers and CPU threads.
/// </summary>
public sealed record OllamaEmbeddingPlacement(int GpuLayers, int CpuThreads);
