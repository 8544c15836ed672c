/*
 * Result and policy records of ManagedScratch: the lease handed out by Create, the retention
 * policy Sweep applies to unmarked directories, and the counts every sweep or prune returns.
 */
namespace SydeTor.Abstractions.IO;

/// <summary>An owned scratch directory created by <see cref="ManagedScratch.Create"/>.</summary>
public sealed class ScratchLease : IDisposable
{
    internal ScratchLease(string path, ManagedScratch.Marker marker)
    {
        Path = path;
        CreatedUtc = marker.CreatedUtc;
    }

    /// <summary>Full path of the owned directory.</summary>
    public string Path { get; }

    public DateTime CreatedUtc { get; }

    /// <summary>Releases the lease by deleting the owned directory.</summary>
    public void Dispose() => ManagedScratch.TryDeleteTree(Path);
}

/// <summary>How long an unmarked scratch directory may sit idle before a sweep reclaims it.</summary>
public sealed record ScratchRetentionPolicy(TimeSpan OrphanMaxAge)
{
    public static ScratchRetentionPolicy Default { get; } = new(TimeSpan.FromHours(24));
}

/// <summary>Counts of one sweep: directories or files removed, bytes reclaimed and entries kept.</summary>
public sealed record ScratchSweepResult(int Removed, long ReclaimedBytes, int Protected)
{
    public static ScratchSweepResult Empty { get; } = new(0, 0, 0);
}
