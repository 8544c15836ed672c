using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SydeTor.Abstractions.Processes;
using SydeTor.Abstractions.Security;
using SydeTor.Mcp.Core;

namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Tests that another application can start an MCP server with a copied setup block
/// and get a list of tools back. The check stops as soon as that list is received.
/// </summary>
/// <remarks>
/// The child does not inherit this process's environment; it receives a minimal launch
/// environment built through <see cref="ChildProcessStdioTransport"/> plus the entry's own variables.
/// </remarks>
public sealed class McpStdioConnectionProbe
{
    /// <summary>
    /// Used twice by StopAsync, once after closing input and again after the kill, so stopping can
    /// take about four seconds.
    /// </summary>
    private static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(2);
    private const int MaximumDiagnosticLines = 12;
    private const int MaximumDiagnosticCharacters = 2_000;

    /// <summary>Starts the setup block and checks the MCP connection and tool list once.</summary>
    public async Task<McpConnectionProbeResult> ProbeAsync(
        McpServerLaunchEntry entry, McpConnectionProbeOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        options ??= new McpConnectionProbeOptions();
        var stopwatch = Stopwatch.StartNew();

        // What a GUI client receives, merged with the entry's own environment variables.
        var environment = new Dictionary<string, string>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // The base environment goes in first so the entry's own variables override it; on Windows,
        // keys that differ only in case count as the same key.
        foreach (var pair in options.BaseEnvironment ?? CreateClientDefaultEnvironment())
            environment[pair.Key] = pair.Value;
        foreach (var pair in entry.EnvironmentVariables)
            environment[pair.Key] = pair.Value;

        var workingDirectory = ResolveWorkingDirectory(options.WorkingDirectory);
        // The search uses the merged PATH the child will receive, not this process's PATH, so an
        // entry that sets PATH changes where the command is found.
        var resolved = ResolveExecutable(entry.Command,
            environment.TryGetValue("PATH", out var searchPath) ? searchPath : null, workingDirectory);
        if (resolved is null)
            return Failed(McpConnectionProbeFailure.CommandNotFound,
                $"The program \"{entry.Command}\" was not found on this computer.", stopwatch);

        // The full resolved path is passed so the launcher does not search for the command a
        // second time with a different PATH.
        var startInfo = ChildProcessStdioTransport.BuildStartInfo(new StdioClientTransportOptions
        {
            Name = options.ClientName,
            Command = resolved,
            Arguments = [.. entry.Arguments],
            WorkingDirectory = workingDirectory,
            InheritEnvironmentVariables = false,
            EnvironmentVariables = environment,
        });

        IChildProcess child;
        try { child = ChildProcessLauncher.Start(startInfo); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or System.IO.IOException or UnauthorizedAccessException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Failed(McpConnectionProbeFailure.StartFailed,
                $"The program \"{entry.Command}\" could not be started: {Scrub(exception.Message)}", stopwatch);
        }

        var diagnostics = new DiagnosticTail();
        var standardErrorClosed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var exited = new CancellationTokenSource();
        McpClient? client = null;
        try
        {
            // Drain standard error from the start so a wrapper that logs a great deal can never
            // fill its pipe and block the protocol. Only a short scrubbed tail is kept.
            child.ErrorLineReceived += line =>
            {
                // A null line marks the end of the error stream, which lets the early-exit branch
                // wait for the last lines.
                if (line is null) standardErrorClosed.TrySetResult();
                else diagnostics.Add(line);
            };
            child.Exited += (_, _) =>
            {
                // The child can exit after the method has returned and the token source is
                // disposed, so that case is ignored.
                try { exited.Cancel(); } catch (ObjectDisposedException) { }
            };
            child.BeginErrorReadLine();

            // One cancellation boundary covers the handshake AND the first tool-list response --
            // the whole "does this reach and list" question -- so a server that stops answering
            // anywhere in that exchange is ended within the budget rather than hanging.
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, exited.Token);
            // The budget covers both steps together. For example, a 10-second timeout with an
            // 8-second handshake leaves 2 seconds for the tool list.
            operation.CancelAfter(options.Timeout);
            IList<McpClientTool> tools;
            try
            {
                client = await McpClient.CreateAsync(
                    new StreamClientTransport(child.StandardInput.BaseStream, child.StandardOutput.BaseStream),
                    new McpClientOptions
                    {
                        ClientInfo = new Implementation { Name = options.ClientName, Version = options.ClientVersion },
                        ProtocolVersion = options.ProtocolVersion,
                        InitializationTimeout = options.Timeout,
                    },
                    cancellationToken: operation.Token).ConfigureAwait(false);
                tools = await client.ListToolsAsync(cancellationToken: operation.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Checked first so that a caller's cancellation is never reported as a timeout or
                // an early exit.
                if (cancellationToken.IsCancellationRequested)
                    return Failed(McpConnectionProbeFailure.Cancelled, "The test was cancelled.", stopwatch);
                // A dead child also cancels the operation through the exited token, so the exit is
                // checked before the timeout test to report ExitedEarly instead of TimedOut.
                if (await WaitForExitAsync(child, TimeSpan.FromSeconds(1)).ConfigureAwait(false))
                {
                    // Waits up to a second for the error stream to close, so the final lines are
                    // in the tail.
                    await Task.WhenAny(standardErrorClosed.Task, Task.Delay(TimeSpan.FromSeconds(1))).ConfigureAwait(false);
                    var exit = TryGetExitCode(child);
                    return new McpConnectionProbeResult(false, McpConnectionProbeFailure.ExitedEarly,
                        exit is { } value
                            ? $"The program stopped before it finished connecting (exit code {value.ToString(CultureInfo.InvariantCulture)})."
                            : "The program stopped before it finished connecting.",
                        ServerName: null, ServerVersion: null, ToolCount: 0, SampleToolNames: [], ExitCode: exit,
                        StandardErrorTail: diagnostics.ToText(), Duration: stopwatch.Elapsed);
                }
                // Reached only when the caller did not cancel and the child is still running after
                // the one-second wait.
                if (operation.IsCancellationRequested || exception is TimeoutException)
                {
                    return new McpConnectionProbeResult(false, McpConnectionProbeFailure.TimedOut,
                        $"The program did not finish connecting within {options.Timeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} seconds.",
                        ServerName: null, ServerVersion: null, ToolCount: 0, SampleToolNames: [],
                        ExitCode: null, StandardErrorTail: diagnostics.ToText(), Duration: stopwatch.Elapsed);
                }
                return new McpConnectionProbeResult(false, McpConnectionProbeFailure.ProtocolError,
                    $"The program started but did not complete the MCP handshake: {Scrub(exception.Message)}",
                    ServerName: null, ServerVersion: null, ToolCount: 0, SampleToolNames: [],
                    ExitCode: null, StandardErrorTail: diagnostics.ToText(), Duration: stopwatch.Elapsed);
            }

            // Blank names are skipped, so there can be fewer samples than ToolCount. A negative
            // maximum is treated as zero.
            var samples = tools.Select(tool => tool.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name)).Take(Math.Max(0, options.MaximumSampleToolNames)).ToArray();
            var serverName = client.ServerInfo?.Name;
            return new McpConnectionProbeResult(
                Success: true,
                Failure: McpConnectionProbeFailure.None,
                Message: $"{(string.IsNullOrWhiteSpace(serverName) ? "The server" : serverName)} answered and listed {tools.Count} tool{(tools.Count == 1 ? string.Empty : "s")}.",
                ServerName: serverName,
                ServerVersion: client.ServerInfo?.Version,
                ToolCount: tools.Count,
                SampleToolNames: samples,
                ExitCode: null,
                StandardErrorTail: null,
                Duration: stopwatch.Elapsed);
        }
        finally
        {
            // Close the client, then give the external process a bounded chance to stop
            // before reporting the result. Disposal never waits unbounded.
            if (client is not null)
            {
                try { await client.DisposeAsync().ConfigureAwait(false); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
            }
            // Runs on every path after a successful start, including the early returns inside the
            // catch.
            await StopAsync(child).ConfigureAwait(false);
            child.Dispose();
        }
    }

    /// <summary>
    /// The default environment a GUI application gives a child process before it adds the
    /// entry's own variables: a fixed set of account, search-path and temporary-location
    /// variables copied from this process when they are set.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CreateClientDefaultEnvironment()
    {
        // Only this fixed list is copied, and only the names that are set in this process.
        string[] names = OperatingSystem.IsWindows()
            ? ["APPDATA", "HOMEDRIVE", "HOMEPATH", "LOCALAPPDATA", "PATH", "PROCESSOR_ARCHITECTURE",
                "SYSTEMDRIVE", "SYSTEMROOT", "TEMP", "USERNAME", "USERPROFILE", "PROGRAMFILES"]
            : ["HOME", "LOGNAME", "PATH", "SHELL", "TERM", "USER"];
        var environment = new Dictionary<string, string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var name in names)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // The Bash exported-function sentinel is not a secret, but it is never useful as an
            // ordinary executable search path or login shell setting.
            if (!string.IsNullOrEmpty(value) && !value.StartsWith("()", StringComparison.Ordinal))
                environment[name] = value;
        }
        return environment;
    }

    internal static string? ResolveExecutable(string command, string? searchPath, string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // A rooted command is used exactly as given, with no extension or PATH search.
        if (Path.IsPathRooted(command)) return File.Exists(command) ? command : null;
        if (command.Contains(Path.DirectorySeparatorChar) || command.Contains(Path.AltDirectorySeparatorChar))
        {
            // The relative path is resolved against the child's working directory, not this
            // process's current directory. It is never looked up on PATH.
            var relative = Path.GetFullPath(command, workingDirectory);
            return File.Exists(relative) ? relative : null;
        }
        // The empty extension comes first so a command that already has an extension matches as
        // typed. Directories are the outer loop, so an earlier PATH entry wins over a better
        // extension in a later one.
        string[] extensions = OperatingSystem.IsWindows() ? ["", ".exe", ".com", ".cmd", ".bat"] : [""];
        foreach (var directory in (searchPath ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                try
                {
                    // PATH entries can be quoted or padded with spaces. An entry with invalid
                    // characters throws ArgumentException and is skipped.
                    var candidate = Path.Combine(directory.Trim().Trim('"'), command + extension);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
        }
        return null;
    }

    private static string ResolveWorkingDirectory(string? requested)
    {
        if (!string.IsNullOrWhiteSpace(requested) && Directory.Exists(requested)) return requested;
        // Without a usable requested folder, start from the account's home, else the temporary folder.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrWhiteSpace(home) || !Directory.Exists(home) ? Path.GetTempPath() : home;
    }

    private static McpConnectionProbeResult Failed(
        McpConnectionProbeFailure failure, string message, Stopwatch stopwatch) =>
        new(false, failure, message, null, null, 0, [], null, null, stopwatch.Elapsed);

    /// <summary>
    /// Returns whether the child exited within the timeout; a timeout gives false and is not
    /// thrown.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(IChildProcess child, TimeSpan timeout)
    {
        if (child.HasExited) return true;
        using var wait = new CancellationTokenSource(timeout);
        try
        {
            await child.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { return child.HasExited; }
    }

    private static int? TryGetExitCode(IChildProcess child)
    {
        try { return child.HasExited ? child.ExitCode : null; }
        catch (InvalidOperationException) { return null; }
    }

    private static async Task StopAsync(IChildProcess child)
    {
        // Closing input comes first so a server that stops at end of input can exit on its own
        // before any kill.
        try { child.StandardInput.Close(); }
        catch (Exception exception) when (exception is System.IO.IOException
            or ObjectDisposedException or InvalidOperationException) { }
        if (await WaitForExitAsync(child, ShutdownGrace).ConfigureAwait(false)) return;
        // The whole tree is killed so processes started by a wrapper command do not keep running.
        try { child.Kill(entireProcessTree: true); }
        catch (Exception exception) when (exception is InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException) { }
        await WaitForExitAsync(child, ShutdownGrace).ConfigureAwait(false);
    }

    // Redacts credential-like values and strips control characters before text is reported.
    private static string Scrub(string text) =>
        McpTextSanitizer.StripControlCharacters(CredentialPatterns.Scrub(text, "[redacted]"));

    /// <summary>Small bounded buffer of the last standard-error lines, redacted when read.</summary>
    private sealed class DiagnosticTail
    {
        private readonly Queue<string> _lines = new();
        private readonly Lock _gate = new();

        public void Add(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            // Each line is capped at 500 characters, and cut lines get an ellipsis.
            var trimmed = line.Length > 500 ? line[..500] + "…" : line;
            lock (_gate)
            {
                _lines.Enqueue(trimmed);
                while (_lines.Count > MaximumDiagnosticLines) _lines.Dequeue();
            }
        }

        public string? ToText()
        {
            string value;
            lock (_gate)
            {
                if (_lines.Count == 0) return null;
                value = string.Join('\n', _lines);
            }
            // Redaction runs on the joined text outside the lock, so Add never waits on it.
            value = Scrub(value).Trim();
            // The end of the log is kept because the last lines usually hold the failure. For
            // example, 2,500 characters become an ellipsis plus the last 2,000.
            return value.Length <= MaximumDiagnosticCharacters ? value
                : "…" + value[^MaximumDiagnosticCharacters..];
        }
    }
}
