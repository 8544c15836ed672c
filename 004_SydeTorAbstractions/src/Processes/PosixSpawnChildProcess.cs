/*
 * Launches a macOS child with posix_spawnp and tracks it without a .NET Process. Start builds
 * pipes, spawn attributes and file actions, spawns the child, and wraps the parent's pipe ends in
 * streams on a new instance. The constructor starts a background thread that blocks in waitpid and
 * completes the shared exit task, which HasExited, ExitCode, the wait methods and the Exited event
 * all read. BeginOutputReadLine and BeginErrorReadLine start pump tasks that raise one event per
 * line and complete done tasks that WaitForExitAsync also awaits. Kill signals the process group,
 * a .NET process tree or the single PID, and Dispose closes only the parent's streams.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Launches a process with POSIX <c>posix_spawnp(3)</c>, optionally placing it in a new process group
/// of its own so that the whole group can be killed later.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
[System.Runtime.Versioning.SupportedOSPlatform("maccatalyst")]
internal sealed class PosixSpawnChildProcess : IChildProcess, System.IDisposable
{
    /// <summary>
    /// Start combines these flag bits for posix_spawnattr_setflags, and adds SETPGROUP only when a
    /// separate process group is requested.
    /// </summary>
    private const short PosixSpawnSetPgroup = 0x02;
    private const short PosixSpawnSetSigDef = 0x04;
    private const short PosixSpawnSetSigMask = 0x08;
    private const short PosixSpawnCloexecDefault = 0x4000;
    private const int Sigkill = 9;
    private const int Eintr = 4;
    // Atomic close-on-exec creation keeps sibling children launched on other threads from
    // inheriting these pipes before file actions close them.
    private const int PipeCloseOnExec = 0x10;
    /// <summary>
    /// The PID returned by posix_spawnp; waitpid, kill and GetProcessById all target it.
    /// </summary>
    private readonly int _pid;
    /// <summary>
    /// Equals _pid for an isolated child and 0 otherwise; Kill treats any value above zero as a
    /// group it may signal.
    /// </summary>
    private readonly int _processGroupId;
    /// <summary>
    /// This field and the next two are null when that stream was not redirected, and the matching
    /// public property then throws.
    /// </summary>
    private readonly System.IO.StreamWriter? _standardInput;
    private readonly System.IO.StreamReader? _standardOutput;
    private readonly System.IO.StreamReader? _standardError;
    /// <summary>
    /// Stays 0 until the first BeginOutputReadLine swaps in 1; WaitForExitAsync reads it to decide
    /// whether to await the output pump, and _errorPumpStarted does the same for stderr.
    /// </summary>
    private int _outputPumpStarted;
    private int _errorPumpStarted;

    /// <summary>
    /// Holds Exited subscribers; the wait thread raises it once, after the exit task has completed.
    /// </summary>
    private readonly ExitedEventRelay _exitedRelay = new();

    /// <summary>
    /// Only the wait thread completes this, with the translated exit code or -1;
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on that thread inside
    /// TrySetResult.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<int> _exit =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The output pump completes this after its final null delivery, so it stays incomplete if
    /// BeginOutputReadLine is never called.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource _outputPumpDone =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly System.Threading.Tasks.TaskCompletionSource _errorPumpDone =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The posix_spawn functions return an error number rather than setting errno, so callers check
    /// the returned int.
    /// </summary>
    [DllImport("libc", EntryPoint = "posix_spawnp", SetLastError = true)]
    private static extern int posix_spawnp(
        out int pid,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string file,
        ref System.IntPtr fileActions,
        ref System.IntPtr attrp,
        System.IntPtr argv,
        System.IntPtr envp);

    [DllImport("libc", EntryPoint = "posix_spawn_file_actions_init")]
    private static extern int posix_spawn_file_actions_init(ref System.IntPtr fileActions);

    [DllImport("libc", EntryPoint = "posix_spawn_file_actions_destroy")]
    private static extern int posix_spawn_file_actions_destroy(ref System.IntPtr fileActions);

    [DllImport("libc", EntryPoint = "posix_spawn_file_actions_adddup2")]
    private static extern int posix_spawn_file_actions_adddup2(ref System.IntPtr fileActions, int fd, int newFd);

    [DllImport("libc", EntryPoint = "posix_spawn_file_actions_addinherit_np")]
    private static extern int posix_spawn_file_actions_addinherit_np(ref System.IntPtr fileActions, int fd);

    [DllImport("libc", EntryPoint = "posix_spawn_file_actions_addchdir_np")]
    private static extern int posix_spawn_file_actions_addchdir_np(
        ref System.IntPtr fileActions,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport("libc", EntryPoint = "posix_spawnattr_init")]
    private static extern int posix_spawnattr_init(ref System.IntPtr attr);

    [DllImport("libc", EntryPoint = "posix_spawnattr_destroy")]
    private static extern int posix_spawnattr_destroy(ref System.IntPtr attr);

    [DllImport("libc", EntryPoint = "posix_spawnattr_setflags")]
    private static extern int posix_spawnattr_setflags(ref System.IntPtr attr, short flags);

    [DllImport("libc", EntryPoint = "posix_spawnattr_setpgroup")]
    private static extern int posix_spawnattr_setpgroup(ref System.IntPtr attr, int pgroup);

    [DllImport("libc", EntryPoint = "posix_spawnattr_setsigdefault")]
    private static extern int posix_spawnattr_setsigdefault(ref System.IntPtr attr, ref uint sigset);

    [DllImport("libc", EntryPoint = "posix_spawnattr_setsigmask")]
    private static extern int posix_spawnattr_setsigmask(ref System.IntPtr attr, ref uint sigset);

    /// <summary>
    /// Pipe creation goes through the .NET runtime's native shim, which accepts a flags argument;
    /// CreatePipe reads the error through GetLastPInvokeError on failure.
    /// </summary>
    [DllImport("libSystem.Native", EntryPoint = "SystemNative_Pipe", SetLastError = true)]
    private static extern int SystemNativePipe([Out] int[] descriptors, int flags);

    [DllImport("libc", EntryPoint = "close")]
    private static extern int close(int fd);

    [DllImport("libc", EntryPoint = "kill")]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// Only the wait thread calls this, with options 0, so the call blocks until the child exits or
    /// the call fails.
    /// </summary>
    [DllImport("libc", EntryPoint = "waitpid", SetLastError = true)]
    private static extern int waitpid(int pid, out int status, int options);

    [DllImport("libc", EntryPoint = "strerror")]
    private static extern System.IntPtr strerror(int errnum);

    /// <summary>
    /// Only Start calls this, after a successful spawn, and the parent pipe ends arrive already
    /// wrapped in streams.
    /// </summary>
    private PosixSpawnChildProcess(
        int pid,
        int processGroupId,
        System.IO.StreamWriter? standardInput,
        System.IO.StreamReader? standardOutput,
        System.IO.StreamReader? standardError)
    {
        _pid = pid;
        _processGroupId = processGroupId;
        _standardInput = standardInput;
        _standardOutput = standardOutput;
        _standardError = standardError;
        // No Process object tracks this child, so a dedicated background thread waits for its exit.
        var waitThread = new System.Threading.Thread(WaitForChildExit)
        {
            IsBackground = true,
            Name = $"posix_spawn-wait-{pid}",
        };
        // The thread starts after every field is assigned, because WaitForChildExit reads _pid,
        // _exit and the relay.
        waitThread.Start();
    }

    /// <summary>
    /// Spawns the child and returns it already running. resolvedFileName is the program path used
    /// whenever Launch Services is not chosen, and isolateProcessGroup decides whether Kill can
    /// signal a whole group.
    /// </summary>
    public static PosixSpawnChildProcess Start(
        System.Diagnostics.ProcessStartInfo startInfo,
        string resolvedFileName,
        bool isolateProcessGroup = false)
    {
        // This check runs before any pipe or native object exists, so a rejected combination needs
        // no cleanup.
        var redirectsStandardStreams = startInfo.RedirectStandardInput
            || startInfo.RedirectStandardOutput
            || startInfo.RedirectStandardError;
        if (startInfo.UseShellExecute && redirectsStandardStreams)
        {
            throw new System.InvalidOperationException(
                "UseShellExecute cannot be combined with standard-stream redirection.");
        }

        // Yields the program passed to posix_spawnp and the full argv, whose first element is the
        // program name.
        var invocation = ResolveInvocation(startInfo, resolvedFileName);
        var fileName = invocation.FileName;
        var argumentValues = invocation.Arguments;

        int[]? stdinPipe = null;
        int[]? stdoutPipe = null;
        int[]? stderrPipe = null;
        // Both handles start at zero so the finally block skips destroy for objects that were
        // never initialized.
        var fileActions = System.IntPtr.Zero;
        var attributes = System.IntPtr.Zero;

        try
        {
            // The child's ends are duplicated onto fd 0/1/2; the parent keeps the opposite ends.
            if (startInfo.RedirectStandardInput)
            {
                stdinPipe = CreatePipe();
            }

            if (startInfo.RedirectStandardOutput)
            {
                stdoutPipe = CreatePipe();
            }

            if (startInfo.RedirectStandardError)
            {
                stderrPipe = CreatePipe();
            }

            ThrowIfPosixError(
                posix_spawn_file_actions_init(ref fileActions),
                nameof(posix_spawn_file_actions_init));
            ThrowIfPosixError(
                posix_spawnattr_init(ref attributes),
                nameof(posix_spawnattr_init));

            // A full set in setsigdefault resets every signal to its default action in the child,
            // and an empty set in setsigmask leaves no signal blocked, so signals ignored or
            // blocked in this process are not passed on.
            var fullSignalSet = uint.MaxValue;
            var emptySignalSet = 0u;
            ThrowIfPosixError(
                posix_spawnattr_setsigdefault(ref attributes, ref fullSignalSet),
                nameof(posix_spawnattr_setsigdefault));
            ThrowIfPosixError(
                posix_spawnattr_setsigmask(ref attributes, ref emptySignalSet),
                nameof(posix_spawnattr_setsigmask));

            // SETSIGDEF and SETSIGMASK make the two sets above take effect; CLOEXEC_DEFAULT closes
            // every descriptor that lacks a file action, including descriptors opened elsewhere in
            // this process.
            var flags = (short)(PosixSpawnSetSigDef | PosixSpawnSetSigMask | PosixSpawnCloexecDefault);
            if (isolateProcessGroup)
            {
                // POSIX_SPAWN_SETPGROUP with pgroup 0 creates a new group whose id equals this child's
                // PID. The group is set before exec, so no post-start setpgid is needed.
                ThrowIfPosixError(
                    posix_spawnattr_setpgroup(ref attributes, 0),
                    nameof(posix_spawnattr_setpgroup));
                flags |= PosixSpawnSetPgroup;
            }

            ThrowIfPosixError(
                posix_spawnattr_setflags(ref attributes, flags),
                nameof(posix_spawnattr_setflags));

            // Each call either dup2s the child's pipe end onto the target descriptor or inherits
            // the parent's own descriptor; stdin uses read end [0], while stdout and stderr use
            // write end [1].
            AddStdioAction(
                ref fileActions,
                stdinPipe is null ? null : stdinPipe[0],
                0);
            AddStdioAction(
                ref fileActions,
                stdoutPipe is null ? null : stdoutPipe[1],
                1);
            AddStdioAction(
                ref fileActions,
                stderrPipe is null ? null : stderrPipe[1],
                2);
            // A null, empty or whitespace-only working directory is skipped, leaving the child in
            // this process's current directory.
            if (!string.IsNullOrWhiteSpace(startInfo.WorkingDirectory))
            {
                ThrowIfPosixError(
                    posix_spawn_file_actions_addchdir_np(ref fileActions, startInfo.WorkingDirectory),
                    nameof(posix_spawn_file_actions_addchdir_np));
            }

            // Both native arrays must stay allocated until posix_spawnp returns; these using
            // declarations free them when the try block ends, after the call.
            using var arguments = new NativeStringArray(argumentValues);
            using var environment = new NativeStringArray(BuildEnvironment(startInfo));
            // posix_spawnp searches PATH when fileName has no slash; a nonzero result is the error
            // number itself, so it is described directly instead of being read from errno.
            var result = posix_spawnp(
                out var childPid,
                fileName,
                ref fileActions,
                ref attributes,
                arguments.ArrayPointer,
                environment.ArrayPointer);
            if (result != 0)
            {
                throw new System.InvalidOperationException(
                    $"posix_spawnp failed for {fileName} with error {result}: {DescribePosixError(result)}");
            }

            // Parent closes child-side ends only after a successful spawn. On failure every pipe is
            // closed below.
            CloseQuietly(stdinPipe?[0]);
            CloseQuietly(stdoutPipe?[1]);
            CloseQuietly(stderrPipe?[1]);

            // The parent keeps stdin's write end [1] and the read ends [0] of stdout and stderr;
            // AutoFlush sends each stdin write to the child at once, and missing output encodings
            // default to UTF-8.
            return new PosixSpawnChildProcess(
                childPid,
                isolateProcessGroup ? childPid : 0,
                stdinPipe is null
                    ? null
                    : new System.IO.StreamWriter(
                        ParentStream(stdinPipe[1], writable: true),
                        WithoutPreamble(startInfo.StandardInputEncoding))
                    {
                        AutoFlush = true,
                    },
                stdoutPipe is null
                    ? null
                    : new System.IO.StreamReader(
                        ParentStream(stdoutPipe[0], writable: false),
                        startInfo.StandardOutputEncoding ?? Encoding.UTF8),
                stderrPipe is null
                    ? null
                    : new System.IO.StreamReader(
                        ParentStream(stderrPipe[0], writable: false),
                        startInfo.StandardErrorEncoding ?? Encoding.UTF8));
        }
        catch
        {
            // Closes both ends of each pipe that was created and then rethrows; pipes never
            // created are null and are skipped.
            ClosePipeQuietly(stdinPipe);
            ClosePipeQuietly(stdoutPipe);
            ClosePipeQuietly(stderrPipe);
            throw;
        }
        finally
        {
            // Attributes and file actions are needed only during posix_spawnp, so they are
            // destroyed on success and on failure alike.
            if (fileActions != System.IntPtr.Zero)
            {
                _ = posix_spawn_file_actions_destroy(ref fileActions);
            }

            if (attributes != System.IntPtr.Zero)
            {
                _ = posix_spawnattr_destroy(ref attributes);
            }
        }
    }

    public int Id => _pid;

    /// <summary>
    /// True once the wait thread has completed the exit task, including the -1 case where waitpid
    /// failed.
    /// </summary>
    public bool HasExited => _exit.Task.IsCompleted;

    /// <summary>
    /// Worked value: a child killed by signal 9 reports 137; see TranslateExitStatus.
    /// </summary>
    public int ExitCode => _exit.Task.IsCompleted
        ? _exit.Task.Result
        : throw new System.InvalidOperationException("The child process has not exited yet.");

    public System.IO.StreamWriter StandardInput => _standardInput
        ?? throw new System.InvalidOperationException("Standard input was not redirected.");

    public System.IO.StreamReader StandardOutput => _standardOutput
        ?? throw new System.InvalidOperationException("Standard output was not redirected.");

    public System.IO.StreamReader StandardError => _standardError
        ?? throw new System.InvalidOperationException("Standard error was not redirected.");

    // The child has no retained .NET Process, so there is no diagnostics object to expose or
    // Dispose.
    public System.Diagnostics.Process? DiagnosticsProcess => null;

    /// <summary>
    /// Subscription goes through the relay, which receives this instance as well as the handler on
    /// add.
    /// </summary>
    public event System.EventHandler Exited
    {
        add => _exitedRelay.Add(this, value);
        remove => _exitedRelay.Remove(value);
    }

    /// <summary>
    /// Raised on a thread-pool thread for each line, then once more with null when the stream ends;
    /// ErrorLineReceived follows the same pattern for stderr.
    /// </summary>
    public event System.Action<string>? OutputLineReceived;

    public event System.Action<string>? ErrorLineReceived;

    /// <summary>
    /// The exchange makes repeat calls harmless: only the first call starts a pump, and later calls
    /// return at once.
    /// </summary>
    public void BeginOutputReadLine()
    {
        if (System.Threading.Interlocked.Exchange(ref _outputPumpStarted, 1) != 0)
        {
            return;
        }

        // The last call from PumpLines passes null through this lambda despite the operator, so
        // handlers must accept null as the end marker.
        PumpLines(StandardOutput, line => OutputLineReceived?.Invoke(line!), _outputPumpDone);
    }

    public void BeginErrorReadLine()
    {
        if (System.Threading.Interlocked.Exchange(ref _errorPumpStarted, 1) != 0)
        {
            return;
        }

        PumpLines(StandardError, line => ErrorLineReceived?.Invoke(line!), _errorPumpDone);
    }

    /// <summary>
    /// Order matters: the group kill runs before the HasExited check, so group members are still
    /// killed after the leader has exited and been reaped.
    /// </summary>
    public void Kill(bool entireProcessTree = false)
    {
        // The guard matters because negating 0 gives 0, and kill with pid 0 signals the caller's
        // own process group.
        if (entireProcessTree && _processGroupId > 0)
        {
            _ = kill(-_processGroupId, Sigkill);
        }

        if (HasExited)
        {
            return;
        }

        if (entireProcessTree)
        {
            // Process-tree enumeration covers descendants that the process group kill above
            // cannot reach.
            using var diagnosticsProcess = AttachDiagnosticsProcess();
            if (diagnosticsProcess is not null)
            {
                try
                {
                    // The attached Process kills the descendants it enumerates; on success the
                    // method returns without the direct PID kill.
                    diagnosticsProcess.Kill(entireProcessTree: true);
                    return;
                }
                catch (System.InvalidOperationException)
                {
                    // The process already exited.
                    return;
                }
                catch
                {
                    // Fall through to the direct PID kill if the process tree cannot be enumerated.
                }
            }
        }

        // Reached when no tree kill was requested, no Process could be attached, or enumeration
        // failed; the result is ignored because the child may already be gone.
        _ = kill(_pid, Sigkill);
    }

    /// <summary>
    /// Waits only for the exit task and not for the pumps, so buffered lines may still arrive
    /// afterwards. The timeout is clamped: 30 days is about 2.59 billion ms, which is above
    /// int.MaxValue, so it becomes int.MaxValue; an infinite TimeSpan of -1 ms passes -1 and waits
    /// without limit.
    /// </summary>
    public bool WaitForExit(System.TimeSpan timeout) =>
        _exit.Task.Wait((int)System.Math.Min(int.MaxValue, timeout.TotalMilliseconds));

    public async System.Threading.Tasks.Task WaitForExitAsync(
        System.Threading.CancellationToken ct = default)
    {
        // Cancellation only abandons the wait; the child keeps running and the pumps keep
        // delivering.
        await _exit.Task.WaitAsync(ct).ConfigureAwait(false);

        // PumpLines finishes on pipe EOF; waiting for both readers ensures that every buffered
        // line has been delivered.
        if (System.Threading.Volatile.Read(in _outputPumpStarted) != 0)
        {
            await _outputPumpDone.Task.WaitAsync(ct).ConfigureAwait(false);
        }

        if (System.Threading.Volatile.Read(in _errorPumpStarted) != 0)
        {
            await _errorPumpDone.Task.WaitAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns a new Process that the caller owns and must dispose, or null when the child has
    /// exited or GetProcessById rejects the PID.
    /// </summary>
    public System.Diagnostics.Process? AttachDiagnosticsProcess()
    {
        if (HasExited)
        {
            return null;
        }

        try
        {
            return System.Diagnostics.Process.GetProcessById(_pid);
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Closing the stdin writer closes the pipe's write end, which the child reads as end of input;
    /// Dispose neither kills the child nor stops the wait thread.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _standardInput?.Dispose();
        }
        catch (System.IO.IOException)
        {
            // The child may exit before buffered stdin is flushed.
        }

        // Disposing a reader while its pump is reading ends that pump through
        // ObjectDisposedException, after which the pump still delivers null and completes.
        _standardOutput?.Dispose();
        _standardError?.Dispose();
    }

    /// <summary>
    /// Runs on the wait thread: it retries waitpid while the call fails with EINTR, stops when the
    /// call returns the child's PID, and stops on any other failure.
    /// </summary>
    private void WaitForChildExit()
    {
        int waitResult;
        do
        {
            waitResult = waitpid(_pid, out var status, 0);
            if (waitResult == _pid)
            {
                _exit.TrySetResult(TranslateExitStatus(status));
                break;
            }
        }
        while (waitResult != -1 || System.Runtime.InteropServices.Marshal.GetLastPInvokeError() == Eintr);

        // Covers a loop that ended without the child's PID, so the exit task is always complete
        // before Exited is raised and waiters cannot hang.
        if (waitResult != _pid)
        {
            _exit.TrySetResult(-1);
        }

        // Raised once, after _exit has completed, so handlers already see HasExited as true.
        _exitedRelay.Raise(this);
    }

    /// <summary>
    /// Worked examples: status 0x0100 has low bits 0 and gives exit code (256 &gt;&gt; 8) &amp;
    /// 0xff = 1; status 9 has low bits 9 and gives 128 + 9 = 137, the shell convention for a child
    /// killed by a signal.
    /// </summary>
    private static int TranslateExitStatus(int status)
    {
        var signalNumber = status & 0x7f;
        return signalNumber == 0
            ? (status >> 8) & 0xff
            : 128 + signalNumber;
    }

    /// <summary>
    /// Fire-and-forget pump: it reads to end of stream, delivers each line, then a final null, then
    /// completes done; the task itself is discarded, so only done shows completion.
    /// </summary>
    private static void PumpLines(
        System.IO.StreamReader reader,
        System.Action<string?> deliver,
        System.Threading.Tasks.TaskCompletionSource done)
    {
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // ReadLineAsync returns null at end of stream, which ends the loop; a last line
                // that lacks a newline is still returned first.
                while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    deliver(line);
                }
            }
            catch (System.ObjectDisposedException)
            {
                // Dispose can race the reader.
            }
            catch (System.IO.IOException)
            {
                // A killed or failed child ends the stream after any buffered complete lines.
            }

            deliver(null);
            done.TrySetResult();
        });
    }

    /// <summary>
    /// A non-empty ArgumentList takes priority and Arguments is then ignored. Example: FileName
    /// tool with Arguments "-v x" and resolvedFileName /usr/local/bin/tool gives program
    /// /usr/local/bin/tool and argv [/usr/local/bin/tool, -v, x].
    /// </summary>
    private static (string FileName, IReadOnlyList<string> Arguments) ResolveInvocation(
        System.Diagnostics.ProcessStartInfo startInfo,
        string resolvedFileName)
    {
        var sourceFileName = startInfo.FileName;
        if (string.IsNullOrWhiteSpace(sourceFileName))
        {
            throw new System.InvalidOperationException("ProcessStartInfo.FileName is required.");
        }

        var argumentValues = startInfo.ArgumentList.Count > 0
            ? startInfo.ArgumentList.ToList()
            : SplitArguments(startInfo.Arguments);

        // This branch keeps the original FileName, not resolvedFileName, and runs /usr/bin/open
        // with argv open, that name, then the arguments.
        if (startInfo.UseShellExecute && ShouldOpenWithLaunchServices(sourceFileName))
        {
            var openArguments = new List<string> { "open", sourceFileName };
            openArguments.AddRange(argumentValues);
            return ("/usr/bin/open", openArguments);
        }

        sourceFileName = resolvedFileName;
        var arguments = new List<string> { sourceFileName };
        arguments.AddRange(argumentValues);
        return (sourceFileName, arguments);
    }

    /// <summary>
    /// http and https URLs and existing directories always open; an existing file opens when its
    /// owner-execute bit is clear; a path that does not exist is executed instead.
    /// </summary>
    private static bool ShouldOpenWithLaunchServices(string fileName)
    {
        if (Uri.TryCreate(fileName, System.UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return true;
        }

        // Existing directories and non-executable files are opened through Launch Services
        // instead of being executed.
        if (!System.IO.File.Exists(fileName) && !System.IO.Directory.Exists(fileName))
        {
            return false;
        }

        try
        {
            // Only the owner-execute bit is tested, whatever user runs this process; if reading
            // the mode throws, the path is executed instead.
            return System.IO.Directory.Exists(fileName)
                || (System.IO.File.GetUnixFileMode(fileName) & System.IO.UnixFileMode.UserExecute) == 0;
        }
        catch
        {
            return false;
        }
    }

    // Splits a command line on unquoted whitespace; a backslash escapes a following quote or
    // backslash.
    internal static List<string> SplitArguments(string? arguments)
    {
        // Worked example: a "b c" d\"e yields [a, b c, d"e]. The quote characters are dropped, and
        // an empty pair of quotes produces no argument because only non-empty tokens are added.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return result;
        }

        var current = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < arguments.Length; i++)
        {
            var ch = arguments[i];
            // A backslash before any other character is kept as written, so a\b stays a\b.
            if (ch == '\\' && i + 1 < arguments.Length && (arguments[i + 1] == '"' || arguments[i + 1] == '\\'))
            {
                current.Append(arguments[i + 1]);
                i++;
                continue;
            }

            if (ch == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && char.IsWhiteSpace(ch))
            {
                if (current.Length > 0)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(ch);
            }
        }

        if (current.Length > 0)
        {
            result.Add(current.ToString());
        }

        return result;
    }

    /// <summary>
    /// ProcessStartInfo.Environment starts as a copy of this process's environment, so the child
    /// gets that copy plus any edits; entries with a null value are left out, which removes the
    /// variable.
    /// </summary>
    private static IEnumerable<string> BuildEnvironment(System.Diagnostics.ProcessStartInfo startInfo)
    {
        foreach (var variable in startInfo.Environment)
        {
            if (variable.Value is not null)
            {
                yield return $"{variable.Key}={variable.Value}";
            }
        }
    }

    private static void AddStdioAction(
        ref System.IntPtr fileActions,
        int? childPipeEnd,
        int targetFd)
    {
        // POSIX_SPAWN_CLOEXEC_DEFAULT closes every descriptor not named by a file action, so a
        // standard stream that is not redirected is inherited explicitly.
        var result = childPipeEnd is { } fd
            ? posix_spawn_file_actions_adddup2(ref fileActions, fd, targetFd)
            : posix_spawn_file_actions_addinherit_np(ref fileActions, targetFd);
        // Any failure here aborts Start, whose catch block closes the pipes.
        ThrowIfPosixError(result, "posix_spawn_file_actions stdio setup");
    }

    /// <summary>
    /// Returns [read end, write end] with close-on-exec already set on both; Start dup2s the
    /// child's end, and dup2 clears close-on-exec only on the new descriptor.
    /// </summary>
    internal static int[] CreatePipe()
    {
        var descriptors = new int[2];
        if (SystemNativePipe(descriptors, PipeCloseOnExec) != 0)
        {
            throw new System.InvalidOperationException(
                $"pipe() failed: {DescribePosixError(System.Runtime.InteropServices.Marshal.GetLastPInvokeError())}");
        }

        return descriptors;
    }

    private static System.IO.Stream ParentStream(int descriptor, bool writable) =>
        // The SafePipeHandle owns the descriptor and closes it when the stream is disposed.
        new System.IO.Pipes.AnonymousPipeClientStream(
            writable ? System.IO.Pipes.PipeDirection.Out : System.IO.Pipes.PipeDirection.In,
            new Microsoft.Win32.SafeHandles.SafePipeHandle(new System.IntPtr(descriptor), ownsHandle: true));

    /// <summary>
    /// A null encoding or any UTF-8 encoding becomes UTF-8 without a byte order mark, so the
    /// child's stdin does not begin with BOM bytes; other encodings pass through unchanged.
    /// </summary>
    private static Encoding WithoutPreamble(Encoding? encoding)
    {
        if (encoding is null || encoding.CodePage == Encoding.UTF8.CodePage)
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }

        return encoding;
    }

    /// <summary>
    /// Used on the failure path to close both ends of a pipe; null means that pipe was never
    /// created.
    /// </summary>
    private static void ClosePipeQuietly(int[]? descriptors)
    {
        if (descriptors is null)
        {
            return;
        }

        CloseQuietly(descriptors[0]);
        CloseQuietly(descriptors[1]);
    }

    private static void CloseQuietly(int? descriptor)
    {
        if (descriptor is not { } fd)
        {
            return;
        }

        _ = close(fd);
    }

    /// <summary>
    /// Expects the returned error number itself, matching the posix_spawn convention of not using
    /// errno.
    /// </summary>
    private static void ThrowIfPosixError(int result, string operation)
    {
        if (result != 0)
        {
            throw new System.InvalidOperationException(
                $"{operation} failed with error {result}: {DescribePosixError(result)}");
        }
    }

    /// <summary>
    /// strerror returns a pointer to a string owned by the C library, so it is read but never
    /// freed.
    /// </summary>
    private static string DescribePosixError(int error)
    {
        var pointer = strerror(error);
        return pointer == System.IntPtr.Zero
            ? "unknown error"
            : Marshal.PtrToStringUTF8(pointer) ?? "unknown error";
    }

    /// <summary>
    /// Builds the null-terminated array of UTF-8 C strings that posix_spawnp expects for argv and
    /// envp, and owns every block it allocates.
    /// </summary>
    private sealed class NativeStringArray : System.IDisposable
    {
        private readonly List<System.IntPtr> _allocations = new();

        public NativeStringArray(IEnumerable<string> values)
        {
            var materialized = values.ToList();
            // One slot more than the strings, for the terminating null pointer: two values such as
            // ls and -l take three pointer-sized slots.
            ArrayPointer = Marshal.AllocHGlobal(System.IntPtr.Size * (materialized.Count + 1));
            // The array block is recorded first; Dispose frees it and then each string in the same
            // list.
            _allocations.Add(ArrayPointer);

            for (var i = 0; i < materialized.Count; i++)
            {
                var element = AllocUtf8(materialized[i]);
                _allocations.Add(element);
                Marshal.WriteIntPtr(ArrayPointer, i * System.IntPtr.Size, element);
            }

            Marshal.WriteIntPtr(ArrayPointer, materialized.Count * System.IntPtr.Size, System.IntPtr.Zero);
        }

        public System.IntPtr ArrayPointer { get; }

        public void Dispose()
        {
            foreach (var allocation in _allocations)
            {
                Marshal.FreeHGlobal(allocation);
            }
        }

        /// <summary>
        /// Allocates the UTF-8 bytes plus one trailing zero byte: "ls" takes 3 bytes, and the last
        /// one is 0.
        /// </summary>
        private static System.IntPtr AllocUtf8(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var pointer = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            Marshal.WriteByte(pointer, bytes.Length, 0);
            return pointer;
        }
    }
}
