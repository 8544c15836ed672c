/*
 * The child-process surface shared by the launchers: IChildProcess (what a started child exposes,
 * whether it came from posix_spawn or from System.Diagnostics.Process), ChildProcessLauncher (picks
 * the launcher for this platform), the Exited relay the posix child raises once, and the contract of
 * a contained redirected command that starts suspended and is stopped as a tree.
 */
using System.Diagnostics;

namespace SydeTor.Abstractions.Processes;

/// <summary>A started child process, independent of how it was launched.</summary>
public interface IChildProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    int ExitCode { get; }
    StreamWriter StandardInput { get; }
    StreamReader StandardOutput { get; }
    StreamReader StandardError { get; }

    /// <summary>The retained .NET process, or null when the launcher keeps none.</summary>
    Process? DiagnosticsProcess { get; }

    event EventHandler Exited;

    /// <summary>Raised once per line, and once more with null when the stream ends.</summary>
    event Action<string>? OutputLineReceived;

    event Action<string>? ErrorLineReceived;

    void BeginOutputReadLine();
    void BeginErrorReadLine();
    void Kill(bool entireProcessTree = false);
    bool WaitForExit(TimeSpan timeout);
    Task WaitForExitAsync(CancellationToken ct = default);

    /// <summary>A new process object the caller owns, or null when the child has exited.</summary>
    Process? AttachDiagnosticsProcess();
}

/// <summary>Starts child processes with the launcher that suits this platform.</summary>
public static class ChildProcessLauncher
{
    /// <summary>
    /// macOS children are spawned with posix_spawn; every other platform uses
    /// <see cref="Process.Start(ProcessStartInfo)"/>. Null when the process did not start.
    /// </summary>
    public static IChildProcess? Start(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            return PosixSpawnChildProcess.Start(startInfo, startInfo.FileName);
        }

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        if (!process.Start())
        {
            process.Dispose();
            return null;
        }

        return new DiagnosticsChildProcess(process);
    }

    /// <summary><see cref="IChildProcess"/> over a <see cref="Process"/>.</summary>
    private sealed class DiagnosticsChildProcess : IChildProcess
    {
        private readonly Process _process;
        private readonly ExitedEventRelay _exitedRelay = new();
        private Action<string>? _output;
        private Action<string>? _error;

        public DiagnosticsChildProcess(Process process)
        {
            _process = process;
            _process.Exited += (_, _) => _exitedRelay.Raise(this);
            _process.OutputDataReceived += (_, e) => _output?.Invoke(e.Data!);
            _process.ErrorDataReceived += (_, e) => _error?.Invoke(e.Data!);
            if (SafeHasExited())
            {
                _exitedRelay.Raise(this);
            }
        }

        public int Id => _process.Id;
        public bool HasExited => _process.HasExited;
        public int ExitCode => _process.ExitCode;
        public StreamWriter StandardInput => _process.StandardInput;
        public StreamReader StandardOutput => _process.StandardOutput;
        public StreamReader StandardError => _process.StandardError;
        public Process? DiagnosticsProcess => _process;

        public event EventHandler Exited
        {
            add => _exitedRelay.Add(this, value);
            remove => _exitedRelay.Remove(value);
        }

        public event Action<string>? OutputLineReceived
        {
            add => _output += value;
            remove => _output -= value;
        }

        public event Action<string>? ErrorLineReceived
        {
            add => _error += value;
            remove => _error -= value;
        }

        public void BeginOutputReadLine() => _process.BeginOutputReadLine();
        public void BeginErrorReadLine() => _process.BeginErrorReadLine();
        public void Kill(bool entireProcessTree = false) => _process.Kill(entireProcessTree);
        public bool WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout);
        public Task WaitForExitAsync(CancellationToken ct = default) => _process.WaitForExitAsync(ct);

        public Process? AttachDiagnosticsProcess()
        {
            if (SafeHasExited())
            {
                return null;
            }

            try
            {
                return Process.GetProcessById(_process.Id);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return null;
            }
        }

        public void Dispose() => _process.Dispose();

        private bool SafeHasExited()
        {
            try
            {
                return _process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}

/// <summary>
/// Holds Exited subscribers for a child that raises the event itself. The event is raised once;
/// a handler added after that runs at once with the same sender, so a late subscriber is not lost.
/// </summary>
internal sealed class ExitedEventRelay
{
    private readonly object _gate = new();
    private EventHandler? _handlers;
    private bool _raised;

    public void Add(object sender, EventHandler? handler)
    {
        if (handler is null)
        {
            return;
        }

        lock (_gate)
        {
            if (!_raised)
            {
                _handlers += handler;
                return;
            }
        }

        handler(sender, EventArgs.Empty);
    }

    public void Remove(EventHandler? handler)
    {
        lock (_gate)
        {
            _handlers -= handler;
        }
    }

    public void Raise(object sender)
    {
        EventHandler? handlers;
        lock (_gate)
        {
            if (_raised)
            {
                return;
            }

            _raised = true;
            handlers = _handlers;
            _handlers = null;
        }

        handlers?.Invoke(sender, EventArgs.Empty);
    }
}

/// <summary>A redirected command that starts suspended under lifetime containment.</summary>
public interface IContainedRedirectedCommand : IDisposable
{
    /// <summary>The combined standard output and error of the command.</summary>
    Stream Output { get; }

    /// <summary>Completes when the command's leader process has exited.</summary>
    Task WaitForExitAsync(CancellationToken ct = default);

    /// <summary>Kills the command and every process it started, then releases containment.</summary>
    void StopTree();
}
