/*
 * Starts a command with posix_spawn in a new process group, stopped. Its stdin is a pipe whose
 * write end the parent closes, so the child reads end-of-file, and stdout and stderr share one
 * pipe exposed as Output. Create builds argv and envp, sets the pipes and spawn attributes, spawns
 * the child and registers the pid with ChildProcessLifetimeContainment; the caller must then call
 * Resume to let it run. A background thread reaps the child with waitpid and completes the exit
 * task, which WaitForExitAsync, ExitCode and StopTree read. StopTree kills the group and releases
 * containment; Dispose does this once and closes the handles.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Runs a redirected-output command in its own process group on Darwin via posix_spawn. The leader starts suspended
/// and is registered for lifetime containment before it is resumed; stopping signals the whole process group.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("maccatalyst")]
public sealed class DarwinRedirectedCommand : IContainedRedirectedCommand
{
    // POSIX_SPAWN_* flag values from Darwin's <spawn.h>.
    private const short PosixSpawnSetPgroup = 0x0002;
    private const short PosixSpawnSetSigDef = 0x0004;
    private const short PosixSpawnSetSigMask = 0x0008;
    private const short PosixSpawnStartSuspended = 0x0080;
    private const short PosixSpawnCloexecDefault = 0x4000;
    private const int Sigkill = 9;
    private const int Sigcont = 19;
    private const int Eintr = 4;
    private const int PipeCloseOnExec = 0x10;

    /// <summary>
    /// Also the process group id, because setpgroup(0) makes the leader its own group; kill(-_pid)
    /// relies on this.
    /// </summary>
    private readonly int _pid;
    private readonly Process _diagnosticsProcess;
    private readonly ChildProcessLifetimeContainment _containment;
    /// <summary>
    /// Completed only by the reaper thread. RunContinuationsAsynchronously keeps awaiting code off
    /// that thread.
    /// </summary>
    private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// These two fields are Interlocked latches that make Resume and Dispose act only on their
    /// first call.
    /// </summary>
    private int _resumed;
    private int _disposed;

    /// <inheritdoc />
    public Stream Output { get; }

    /// <summary>The leader's exact exit code, available only after <see cref="WaitForExitAsync" /> completes.</summary>
    public int ExitCode => _exit.Task.IsCompleted
        ? _exit.Task.Result
        : throw new InvalidOperationException("The child process has not exited yet.");

    /// <summary>
    /// The reaper thread starts only once Create has registered containment. As a background
    /// thread, it does not keep the host process alive.
    /// </summary>
    private DarwinRedirectedCommand(int pid, Process diagnosticsProcess, ChildProcessLifetimeContainment containment, Stream output)
    {
        _pid = pid;
        _diagnosticsProcess = diagnosticsProcess;
        _containment = containment;
        Output = output;

        // A dedicated background thread reaps the leader with waitpid and records its exit code.
        new Thread(WaitForChildExit) { IsBackground = true, Name = $"darwin-cmd-wait-{pid}" }.Start();
    }

    /// <summary>Spawns the command suspended in a new process group with its standard streams redirected to pipes and registers it for containment.</summary>
    public static DarwinRedirectedCommand Create(ProcessStartInfo start, string workload, ILogger? logger)
    {
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsMacCatalyst())
        {
            throw new PlatformNotSupportedException("This host cannot contain task commands.");
        }

        // posix_spawn gets FileName as-is, with no PATH search, and the working directory is
        // applied in the child through a file action, so both paths must be absolute.
        if (!Path.IsPathFullyQualified(start.FileName) || !Path.IsPathFullyQualified(start.WorkingDirectory))
        {
            throw new ArgumentException("The command executable and working directory must be absolute.");
        }

        var completeWorkload = ChildProcessLifetimeContainment.NormalizeWorkloadKey(workload);
        var argv = BuildArgv(start);
        var envp = BuildEnvironment(start);

        // Every resource is declared up front as null or zero, so the catch block can release
        // exactly what was created before a failure.
        int[]? childInput = null;
        int[]? childOutput = null;
        IntPtr actions = IntPtr.Zero;
        IntPtr attributes = IntPtr.Zero;
        int pid = 0;
        Process? diagnosticsProcess = null;
        ChildProcessLifetimeContainment? containment = null;
        Stream? output = null;

        try
        {
            childInput = CreatePipe();
            childOutput = CreatePipe();

            ThrowIfPosixError(posix_spawn_file_actions_init(ref actions), "posix_spawn_file_actions_init");
            ThrowIfPosixError(posix_spawnattr_init(ref attributes), "posix_spawnattr_init");

            // CLOEXEC_DEFAULT closes every other inherited parent fd; dup2 onto 0..2 creates fresh inheritable
            // standard descriptors only for this child.
            var defaultSignals = uint.MaxValue;
            // With defaultSignals set to all ones, setsigdefault resets every signal to its
            // default action in the child. The empty mask passed to setsigmask unblocks all
            // signals, so this process's handlers and mask do not carry over.
            var emptySignalMask = 0u;
            ThrowIfPosixError(posix_spawnattr_setsigdefault(ref attributes, ref defaultSignals), "posix_spawnattr_setsigdefault");
            ThrowIfPosixError(posix_spawnattr_setsigmask(ref attributes, ref emptySignalMask), "posix_spawnattr_setsigmask");
            // Group 0, combined with the SETPGROUP flag, makes the child the leader of a new group
            // whose id equals its pid.
            ThrowIfPosixError(posix_spawnattr_setpgroup(ref attributes, 0), "posix_spawnattr_setpgroup");
            // The attributes set above take effect only when their matching flag is set here.
            // START_SUSPENDED keeps the child stopped until Resume sends SIGCONT.
            ThrowIfPosixError(posix_spawnattr_setflags(ref attributes, unchecked((short)(PosixSpawnSetPgroup | PosixSpawnSetSigDef | PosixSpawnSetSigMask | PosixSpawnStartSuspended | PosixSpawnCloexecDefault))), "posix_spawnattr_setflags");

            ThrowIfPosixError(posix_spawn_file_actions_adddup2(ref actions, childInput[0], 0), "posix_spawn_file_actions_adddup2(stdin)");
            // stdout and stderr are both duplicated from the same write end, so Output carries
            // them interleaved in the order the child writes them.
            ThrowIfPosixError(posix_spawn_file_actions_adddup2(ref actions, childOutput[1], 1), "posix_spawn_file_actions_adddup2(stdout)");
            ThrowIfPosixError(posix_spawn_file_actions_adddup2(ref actions, childOutput[1], 2), "posix_spawn_file_actions_adddup2(stderr)");
            // The directory change is a file action, so it happens in the child before the
            // executable is loaded and leaves this process's current directory untouched.
            ThrowIfPosixError(posix_spawn_file_actions_addchdir_np(ref actions, start.WorkingDirectory), "posix_spawn_file_actions_addchdir_np");

            using (var argvMemory = new NativeStringArray(argv))
            using (var envpMemory = new NativeStringArray(envp))
            {
                // posix_spawn reports failure through its return value rather than errno, so
                // result is described directly.
                var result = posix_spawn(out pid, start.FileName, ref actions, ref attributes, argvMemory.ArrayPointer, envpMemory.ArrayPointer);
                if (result != 0)
                {
                    throw new InvalidOperationException($"posix_spawn failed for {start.FileName} with error {result}: {DescribePosixError(result)}");
                }

                // The child owns its duplicated standard descriptors after posix_spawn. Close the parent's original
                // inherited endpoints and retain only the read side of stdout as the public stream.
                CloseQuietly(childInput[0]);
                CloseQuietly(childInput[1]);
                // Nulling each array after closing its ends keeps the catch block from closing the
                // same descriptor numbers again after they might have been reused.
                childInput = null;
                CloseQuietly(childOutput[1]);
                var outputFd = childOutput[0];
                childOutput = null;
                // From here on the SafePipeHandle owns the read end, so only disposing Output
                // closes it.
                output = new AnonymousPipeClientStream(PipeDirection.In, new Microsoft.Win32.SafeHandles.SafePipeHandle(new IntPtr(outputFd), ownsHandle: true));

                // Gives a Process object for the still-stopped child, which containment
                // registration needs.
                diagnosticsProcess = Process.GetProcessById(pid);
                // The child is still stopped here, so none of its code runs until registration has
                // finished and the caller resumes it.
                containment = ChildProcessLifetimeContainment.Register(diagnosticsProcess, completeWorkload, null, logger, start.FileName, pid);
                return new DarwinRedirectedCommand(pid, diagnosticsProcess, containment, output);
            }
        }
        catch
        {
            // A failure after a successful spawn kills the group and the leader, then reaps the
            // child synchronously, because no reaper thread exists yet.
            if (pid > 0)
            {
                kill(-pid, Sigkill);
                kill(pid, Sigkill);
                _ = waitpid(pid, out _, 0);
            }

            // The null-conditional calls release only what was created. Any pipe array still
            // non-null holds ends that were never handed off. The original exception is rethrown.
            containment?.Dispose();
            diagnosticsProcess?.Dispose();
            output?.Dispose();
            ClosePipeQuietly(childInput);
            ClosePipeQuietly(childOutput);
            throw;
        }
        finally
        {
            // The file actions and attributes are needed only for the posix_spawn call, and they
            // are destroyed on success and failure alike.
            if (actions != IntPtr.Zero)
            {
                posix_spawn_file_actions_destroy(ref actions);
            }

            if (attributes != IntPtr.Zero)
            {
                posix_spawnattr_destroy(ref attributes);
            }
        }
    }

    /// <summary>Resumes the single suspended leader exactly once.</summary>
    public void Resume()
    {
        // Only the first call sends the signal; later calls return at once, even if the first call
        // threw.
        if (Interlocked.Exchange(ref _resumed, 1) != 0)
        {
            return;
        }

        // SIGCONT goes to the leader alone, because a stopped leader cannot have created other
        // group members.
        if (kill(_pid, Sigcont) != 0)
        {
            var error = Marshal.GetLastPInvokeError();
            throw new InvalidOperationException($"Could not resume command PID {_pid}: {DescribePosixError(error)}");
        }
    }

    /// <inheritdoc />
    public Task WaitForExitAsync(CancellationToken ct = default)
        => ct.CanBeCanceled ? _exit.Task.WaitAsync(ct) : _exit.Task;

    /// <inheritdoc />
    public void StopTree()
    {
        // Signal the whole process group, then the leader. ESRCH after the last process has exited is harmless.
        kill(-_pid, Sigkill);
        kill(_pid, Sigkill);
        // The calling thread blocks for up to one second on the reaper's task. Containment is
        // released only after the reaper has recorded the exit.
        if (!_exit.Task.Wait(TimeSpan.FromSeconds(1)))
        {
            throw new TimeoutException("Still waiting for this command process to exit.");
        }

        _containment.Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose acts only once. Exceptions from StopTree, including its timeout, are swallowed
        // so that the Process object and Output are still disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            StopTree();
        }
        catch
        {
        }

        _diagnosticsProcess.Dispose();
        Output.Dispose();
    }

    private void WaitForChildExit()
    {
        int rawStatus;
        // waitpid with options 0 blocks this thread until the leader exits. EINTR restarts the
        // wait, and any other failure records -1 as the exit code.
        while (true)
        {
            if (waitpid(_pid, out rawStatus, 0) != -1)
            {
                break;
            }

            var error = Marshal.GetLastPInvokeError();
            if (error == Eintr)
            {
                continue;
            }

            _exit.TrySetResult(-1);
            return;
        }

        // WIFEXITED/WEXITSTATUS and WIFSIGNALED/WTERMSIG macros from <sys/wait.h>; signal death becomes the shell convention 128+signal.
        var exitCode = (rawStatus & 0x7f) == 0 ? (rawStatus >> 8) & 0xff : 128 + (rawStatus & 0x7f);

        // For example, a normal exit with code 3 gives status 0x0300, whose low bits are 0, so the
        // code is 3; death by SIGKILL gives low bits 9, so the code is 137.
        _exit.TrySetResult(exitCode);
    }

    private static List<string> BuildArgv(ProcessStartInfo start)
    {
        // argv[0] is the full FileName, followed by ArgumentList unchanged; the Arguments string
        // is never read.
        var argv = new List<string>(1 + start.ArgumentList.Count) { start.FileName };
        foreach (var argument in start.ArgumentList)
        {
            argv.Add(argument);
        }
        return argv;
    }

    private static List<string> BuildEnvironment(ProcessStartInfo start)
    {
        var envp = new List<string>();
        foreach (var item in start.Environment)
        {
            // Entries with a null value are dropped rather than passed as empty. The child
            // receives only this environment, nothing else from this process.
            if (item.Key is not null && item.Value is not null)
            {
                envp.Add(item.Key + "=" + item.Value);
            }
        }

        return envp;
    }

    private static int[] CreatePipe()
    {
        // Both ends start close-on-exec, so no spawn inherits them directly; only the dup2 copies
        // on descriptors 0 to 2 reach the command.
        var fds = new int[2];

        // SystemNative_Pipe can create both ends close-on-exec, unlike a plain libc pipe.
        if (SystemNativePipe(fds, PipeCloseOnExec) != 0)
        {
            throw new InvalidOperationException($"pipe() failed with errno {Marshal.GetLastPInvokeError()}");
        }

        return fds;
    }

    private static void ClosePipeQuietly(int[]? fds)
    {
        if (fds is null)
        {
            return;
        }

        CloseQuietly(fds[0]);
        CloseQuietly(fds[1]);
    }

    private static void CloseQuietly(int fd)
    {
        // Negative descriptors are skipped, and the result of close is ignored because this runs
        // on cleanup paths.
        if (fd >= 0)
        {
            _ = close(fd);
        }
    }

    private static void ThrowIfPosixError(int result, string operation)
    {
        if (result != 0)
        {
            throw new InvalidOperationException($"{operation} failed with error {result}: {DescribePosixError(result)}");
        }
    }

    private static string DescribePosixError(int error)
    {
        // The pointer is read into a managed string and not freed. A null pointer or a null result
        // becomes "unknown error".
        var messagePointer = strerror(error);
        return messagePointer != IntPtr.Zero ? Marshal.PtrToStringUTF8(messagePointer) ?? "unknown error" : "unknown error";
    }

    /// <summary>
    /// The runtime's native shim is used instead of libc; SetLastError lets CreatePipe read errno
    /// afterwards.
    /// </summary>
    [DllImport("libSystem.Native", EntryPoint = "SystemNative_Pipe", SetLastError = true)]
    private static extern int SystemNativePipe([Out] int[] descriptors, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int posix_spawn(
        out int pid,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        ref IntPtr fileActions,
        ref IntPtr attributes,
        IntPtr argv,
        IntPtr envp);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_init(ref IntPtr fileActions);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_destroy(ref IntPtr fileActions);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_adddup2(ref IntPtr fileActions, int fd, int newFd);

    [DllImport("libc")]
    private static extern int posix_spawn_file_actions_addchdir_np(ref IntPtr fileActions, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport("libc")]
    private static extern int posix_spawnattr_init(ref IntPtr attributes);

    [DllImport("libc")]
    private static extern int posix_spawnattr_destroy(ref IntPtr attributes);

    [DllImport("libc")]
    private static extern int posix_spawnattr_setflags(ref IntPtr attributes, short flags);

    [DllImport("libc")]
    private static extern int posix_spawnattr_setpgroup(ref IntPtr attributes, int processGroupId);

    [DllImport("libc")]
    private static extern int posix_spawnattr_setsigdefault(ref IntPtr attributes, ref uint signals);

    [DllImport("libc")]
    private static extern int posix_spawnattr_setsigmask(ref IntPtr attributes, ref uint signals);

    [DllImport("libc")]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    [DllImport("libc", SetLastError = true)]
    private static extern int waitpid(int pid, out int status, int options);

    [DllImport("libc")]
    private static extern IntPtr strerror(int errorNumber);

    /// <summary>Owns unmanaged UTF-8 char* values and the null-terminated char** array for one posix_spawn call.</summary>
    private sealed class NativeStringArray : IDisposable
    {
        /// <summary>
        /// Tracks the array block and every string block, so that Dispose frees all of them.
        /// </summary>
        private readonly List<IntPtr> _allocations = new();

        public NativeStringArray(IReadOnlyList<string> values)
        {
            // One slot per string plus one for the terminating null. For example, three arguments
            // need 4 * IntPtr.Size bytes.
            ArrayPointer = Marshal.AllocHGlobal(IntPtr.Size * (values.Count + 1));
            _allocations.Add(ArrayPointer);
            for (var index = 0; index < values.Count; index++)
            {
                var bytes = Encoding.UTF8.GetBytes(values[index]);
                // Each string gets one extra byte for the NUL written after its copied UTF-8
                // bytes.
                var pointer = Marshal.AllocHGlobal(bytes.Length + 1);
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
                Marshal.WriteByte(pointer, bytes.Length, 0);
                _allocations.Add(pointer);
                Marshal.WriteIntPtr(ArrayPointer, index * IntPtr.Size, pointer);
            }

            // execve's ABI (mirrored by posix_spawn) requires a null terminator in the char* const[] vector.
            Marshal.WriteIntPtr(ArrayPointer, values.Count * IntPtr.Size, IntPtr.Zero);
        }

        public IntPtr ArrayPointer { get; }

        public void Dispose()
        {
            foreach (var value in _allocations)
            {
                Marshal.FreeHGlobal(value);
            }
        }
    }
}
