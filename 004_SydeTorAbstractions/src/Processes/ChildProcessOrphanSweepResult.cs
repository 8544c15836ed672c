namespace SydeTor.Abstractions.Processes;

/// <summary>Structured outcome of a sweep for child processes whose owner is gone.</summary>
/// <remarks>
/// <para><see cref="ReapedProcesses"/> counts killed processes, <see cref="LiveOwnerMarkers"/> counts
/// markers whose owner is still alive and <see cref="UnverifiableMarkers"/> counts markers that could
/// not be verified.</para>
/// <para>When <see cref="Succeeded"/> is <see langword="false"/> the markers could not be enumerated,
/// and the result must not be treated as a completed cleanup.</para>
/// </remarks>
public sealed record ChildProcessOrphanSweepResult(
    bool Succeeded,
    int ReapedProcesses,
    int LiveOwnerMarkers,
    int UnverifiableMarkers);
