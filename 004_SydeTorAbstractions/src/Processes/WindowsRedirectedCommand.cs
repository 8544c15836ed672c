/*
 * Starts Windows child processes suspended, with a job attached before they run.
 * WindowsRedirectedCommand wires standard input to an anonymous pipe and both output streams to a
 * second pipe. WindowsSuspendedProcess builds the attribute list, the environment block and the
 * command line, and then calls CreateProcessW. The caller must call Resume to let the child run;
 * StopTree or Dispose releases the containment registered for the process tree.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace SydeTor.Abstractions.Processes;

/// Starts a redirected, job-owned, suspended Windows child process.
public sealed class WindowsRedirectedCommand : IDisposable {
    readonly SafeFileHandle _thread;
    readonly ChildProcessLifetimeContainment _containment;
    public Process Process { get; }
    public Stream Output { get; }

    WindowsRedirectedCommand(Process process, SafeFileHandle thread, ChildProcessLifetimeContainment containment, Stream output) { Process = process; _thread = thread; _containment = containment; Output = output; }

    public static WindowsRedirectedCommand Create(ProcessStartInfo start, string workload, ILogger logger) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("This host cannot contain task commands.");
        if (!Path.IsPathFullyQualified(start.FileName) || !Path.IsPathFullyQualified(start.WorkingDirectory)) throw new ArgumentException("The command executable and working directory must be absolute.");
        var workloadKey = ChildProcessLifetimeContainment.NormalizeWorkloadKey(workload);
        // This pipe supplies the child's standard input. The host's stream is disposed when Create
        // returns, so the host never writes to it.
        using var writer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        // The child writes both standard output and standard error into this pipe, and the host
        // reads them through Output.
        var output = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
        SafeFileHandle? job = null, thread = null; Process? child = null;
        try {
            job = ChildProcessLifetimeContainment.CreateKillOnCloseJob();
            // Passing console 0 selects the redirected path in WindowsSuspendedProcess.Create,
            // which uses the two client pipe handles.
            var information = WindowsSuspendedProcess.Create(job, start, 0, writer.ClientSafePipeHandle.DangerousGetHandle(), output.ClientSafePipeHandle.DangerousGetHandle());
            using var processHandle = new SafeFileHandle(information.Process, true);
            thread = new SafeFileHandle(information.Thread, true);
            child = Process.GetProcessById(information.ProcessId);
            // The child has already inherited the client end, so the host closes its own copy;
            // this lets reads from Output end once no other holder of the write end remains.
            output.DisposeLocalCopyOfClientHandle();
            // On success, ownership of the job handle passes to the containment, so it is not
            // disposed here.
            var containment = ChildProcessLifetimeContainment.Register(child, workloadKey, job, logger, start.FileName);
            return new WindowsRedirectedCommand(child, thread, containment, output);
        } catch {
            // Cleanup is needed only for what was created before the failure; output is disposed
            // here because the caller never receives it.
            job?.Dispose(); thread?.Dispose(); child?.Dispose(); output.Dispose();
            throw;
        }
    }
    /// <summary>
    /// A failed resume throws with the Win32 error and keeps the thread handle open.
    /// </summary>
    public void Resume() {
        if (WindowsSuspendedProcess.ResumeThread(_thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
        _thread.Dispose();
    }
    public void StopTree() => _containment.Dispose();
    /// <summary>
    /// The process tree is stopped before the thread, process and output handles are released.
    /// </summary>
    public void Dispose() { StopTree(); _thread.Dispose(); Process.Dispose(); Output.Dispose(); }
}

/// Creates only suspended CreateProcessW children so the job can be attached before the child runs.
internal static class WindowsSuspendedProcess {
    [DllImport("kernel32", SetLastError = true)] static extern bool InitializeProcThreadAttributeList(nint list, int count, uint flags, ref nuint size);
    [DllImport("kernel32", SetLastError = true)] static extern bool UpdateProcThreadAttribute(nint list, uint flags, nuint attribute, nint value, nuint size, nint oldValue, nint returned);
    [DllImport("kernel32")] static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateProcessW(string image, StringBuilder command, nint processSecurity, nint threadSecurity, bool inheritHandles, uint flags, string environment, string directory, ref StartupInfoEx info, out ProcessInformation child);
    [DllImport("kernel32", SetLastError = true)] internal static extern uint ResumeThread(SafeFileHandle thread);
    /// <summary>
    /// The caller owns the process and thread handles returned in ProcessInformation.
    /// </summary>
    internal static ProcessInformation Create(SafeFileHandle job, ProcessStartInfo start, nint console = 0, nint input = 0, nint output = 0) {
        const uint extended = 0x00080000, suspended = 0x00000004, unicode = 0x00000400, noWindow = 0x08000000;
        const nuint jobList = 0x0002000D, consoleList = 0x00020016, standardList = 0x00020002;
        // This first call, with no list, only fills size; its result is ignored. The count of 2
        // covers the job plus either the console or the standard handles.
        var size = (nuint)0; InitializeProcThreadAttributeList(0, 2, 0, ref size);
        var attributes = Marshal.AllocHGlobal(checked((int)size));
        var jobPointer = Marshal.AllocHGlobal(nint.Size);
        var standardHandles = Marshal.AllocHGlobal(2 * nint.Size);
        var initialized = false;
        try {
            Check(InitializeProcThreadAttributeList(attributes, 2, 0, ref size)); initialized = true;
            Marshal.WriteIntPtr(jobPointer, job.DangerousGetHandle());
            // A console gets the console attribute; otherwise the input and output handles are
            // stored side by side and set under standardList.
            if (console != 0) Check(UpdateProcThreadAttribute(attributes, 0, consoleList, console, (nuint)nint.Size, 0, 0));
            else {
                Marshal.WriteIntPtr(standardHandles, input);
                Marshal.WriteIntPtr(standardHandles, nint.Size, output);
                Check(UpdateProcThreadAttribute(attributes, 0, standardList, standardHandles, (nuint)(2 * nint.Size), 0, 0));
            }
            Check(UpdateProcThreadAttribute(attributes, 0, jobList, jobPointer, (nuint)nint.Size, 0, 0));
            var info = new StartupInfoEx { Size = Marshal.SizeOf<StartupInfoEx>(), Flags = console == 0 ? 0x101 : 0x100, Show = 0, Attributes = attributes, StdInput = input, StdOutput = output, StdError = output };
            // Builds a Unicode environment block: entries with null values are dropped, the rest
            // are sorted by key ignoring case and joined by NUL, and the block ends with two NULs.
            var environment = string.Join('\0', start.Environment.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Where(p => p.Value != null).Select(p => p.Key + "=" + p.Value)) + "\0\0";
            // A non-empty ArgumentList is quoted item by item; otherwise the raw Arguments string
            // is used unchanged.
            var arguments = start.ArgumentList.Count == 0 ? start.Arguments : string.Join(" ", start.ArgumentList.Select(QuoteArgument));
            var command = new StringBuilder("\"" + start.FileName + "\" " + arguments);
            // Handle inheritance is on only in the redirected case, so that the pipe handles reach
            // the child; console children also get no noWindow flag.
            Check(CreateProcessW(start.FileName, command, 0, 0, console == 0, suspended | extended | unicode | (console == 0 ? noWindow : 0), environment, start.WorkingDirectory, ref info, out var child));
            return child;
        } finally {
            if (initialized) DeleteProcThreadAttributeList(attributes);
            Marshal.FreeHGlobal(jobPointer); Marshal.FreeHGlobal(standardHandles);
            // The job handle was written as a raw value, so KeepAlive stops the SafeHandle from
            // being finalized before CreateProcessW has used it.
            Marshal.FreeHGlobal(attributes); GC.KeepAlive(job);
        }
    }
    /// <summary>
    /// Doubles the backslashes that precede a quote and escapes the quote itself, keeps other
    /// backslashes as they are, and doubles trailing ones before the closing quote. For example,
    /// a\"b becomes "a\\\"b", and c:\dir\ becomes "c:\dir\\".
    /// </summary>
    static string QuoteArgument(string value) {
        var result = new StringBuilder().Append('"'); var backslashes = 0;
        foreach (var c in value) {
            if (c == '\\') backslashes++; else { result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes); result.Append(c); backslashes = 0; }
        }
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }
    static void Check(bool success) { if (!success) throw new Win32Exception(Marshal.GetLastWin32Error()); }
    internal struct ProcessInformation { public nint Process; public nint Thread; public int ProcessId; public int ThreadId; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfoEx { public int Size; public nint Reserved,Desktop,Title; public int X,Y,Width,Height,ConsoleWidth,ConsoleHeight,Fill,Flags; public short Show,ReservedSize; public nint ReservedData; public nint StdInput,StdOutput,StdError; public nint Attributes; }
}
