namespace SydeTor.Abstractions.Compute;

/// <summary>
/// A peer's locally probed hardware.
/// </summary>
public sealed record PeerHardware
{
    /// <summary>Processor model name; absent when the platform cannot name it.</summary>
    public string? CpuName { get; init; }
    /// <summary>Number of logical processors; absent when unreadable.</summary>
    public int? LogicalProcessors { get; init; }
    /// <summary>Installed memory in bytes; absent when unreadable.</summary>
    public long? TotalMemoryBytes { get; init; }
    /// <summary>Per-GPU facts; empty when there are no GPUs or enumeration fails.</summary>
    public IReadOnlyList<PeerGpu> Gpus { get; init; } = [];
    /// <summary>Wall-clock milliseconds when hardware was measured on the owning peer.</summary>
    public long MeasuredUtcMs { get; init; }
}

/// <summary>One GPU device's probed facts; absent fields signal the sub-probe could not establish them.</summary>
public sealed record PeerGpu(string Name, long? DedicatedMemoryBytes = null, bool UnifiedMemory = false);
