/*
 * Immutable records that hold a point-in-time picture of the machine and the current process, with
 * environment strings, memory sizes, and lists of drives, top processes, network interfaces,
 * recent events and warnings.
 */
using System.Net.NetworkInformation;
using SydeTor.Abstractions;

namespace Vibes.App.Services;

public sealed record SystemTroubleshooterSnapshot(
    DateTimeOffset CapturedLocal,
    string MachineName,
    string UserName,
    string OSDescription,
    string FrameworkDescription,
    string ProcessArchitecture,
    int ProcessorCount,
    long CurrentProcessWorkingSetBytes,
    long ManagedHeapBytes,
    IReadOnlyList<SystemDriveInfo> Drives,
    IReadOnlyList<SystemProcessInfo> TopProcesses,
    IReadOnlyList<SystemNetworkInfo> Networks,
    IReadOnlyList<SystemEventInfo> RecentEvents,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Used space is TotalBytes minus FreeBytes, for example 500 minus 120 gives 380.
/// </summary>
public sealed record SystemDriveInfo(string Name, string Type, long TotalBytes, long FreeBytes);

/// <summary>
/// StartTime is nullable, so a process may have no start time.
/// </summary>
public sealed record SystemProcessInfo(string Name, int ProcessId, long WorkingSetBytes, DateTimeOffset? StartTime);

/// <summary>
/// Speed is in bits, so divide by 8 to get bytes per second.
/// </summary>
public sealed record SystemNetworkInfo(
    string Name,
    string Type,
    string Status,
    long SpeedBitsPerSecond,
    IReadOnlyList<string> Addresses);
