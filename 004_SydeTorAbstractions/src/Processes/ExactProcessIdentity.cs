/*
 * Identifies a process instance by its id together with its start time, so a later process that
 * reuses the id is not mistaken for the one that wrote a record.
 */
using System.Diagnostics;

namespace SydeTor.Abstractions.Processes;

/// <summary>A process id and the UTC start time that make it one instance.</summary>
public sealed record ExactProcessInstanceIdentity(int ProcessId, DateTime StartedAtUtc);

/// <summary>This or another running process as captured now.</summary>
public sealed record ExactProcessIdentity(int ProcessId, DateTime StartedAtUtc, string? ExecutablePath);

public enum ExactProcessInspectionState
{
    /// <summary>A process with the id runs and started at the recorded time.</summary>
    Verified,

    /// <summary>No process with the id runs.</summary>
    Absent,

    /// <summary>A process with the id runs but started at another time.</summary>
    Replaced,

    /// <summary>The process could not be read, for example for lack of permission.</summary>
    Unverifiable
}

/// <summary>Outcome of one inspection; disposing it releases the process handle it holds.</summary>
public sealed class ExactProcessInspection(ExactProcessInspectionState state, Process? process) : IDisposable
{
    public ExactProcessInspectionState State { get; } = state;
    public Process? Process { get; } = process;
    public void Dispose() => Process?.Dispose();
}

public static class ExactProcessIdentityInspector
{
    /// <summary>Start times are compared to the second, as stored rows round them.</summary>
    private static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(1);

    /// <summary>The current process, or null when its start time cannot be read.</summary>
    public static ExactProcessIdentity? CaptureCurrent()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            return new ExactProcessIdentity(current.Id, current.StartTime.ToUniversalTime(), Environment.ProcessPath);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    public static ExactProcessInspection InspectInstance(ExactProcessInstanceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        Process process;
        try
        {
            process = Process.GetProcessById(identity.ProcessId);
        }
        catch (ArgumentException)
        {
            return new ExactProcessInspection(ExactProcessInspectionState.Absent, null);
        }
        catch (InvalidOperationException)
        {
            return new ExactProcessInspection(ExactProcessInspectionState.Absent, null);
        }

        try
        {
            if (process.HasExited)
            {
                process.Dispose();
                return new ExactProcessInspection(ExactProcessInspectionState.Absent, null);
            }

            var started = process.StartTime.ToUniversalTime();
            var state = (started - identity.StartedAtUtc).Duration() < StartTolerance
                ? ExactProcessInspectionState.Verified
                : ExactProcessInspectionState.Replaced;
            return new ExactProcessInspection(state, process);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return new ExactProcessInspection(ExactProcessInspectionState.Unverifiable, process);
        }
    }
}
