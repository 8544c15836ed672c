/*
 * Launches a Windows console program in its own visible console without going through
 * Process.Start. ShouldUseDetachedConsoleLaunch decides whether a start request qualifies.
 * BuildCommandLine and BuildEnvironmentBlock turn the ProcessStartInfo into the native command
 * line and environment. Start creates the child suspended, wraps it in a Process, runs the
 * caller's hook and then resumes the primary thread. A failure after creation kills the child and
 * rethrows, and the native handles are always closed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace SydeTor.Abstractions.Processes;

/// <summary>
/// Starts a console application on a launcher-owned interactive console.
/// CreateNoWindow is not interchangeable with the visible console state needed
/// by an interactive console application.
/// The process is created suspended, its containment hook runs before its
/// primary thread resumes, and startup failure terminates the exact child.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsInteractiveConsoleProcess
{
    /// <summary>
    /// Redirection and shell execute rule this path out, since Start gives the child no inherited
    /// standard handles.
    /// </summary>
    internal static bool ShouldUseDetachedConsoleLaunch(
        System.Diagnostics.ProcessStartInfo startInfo,
        bool isWindows,
        bool allowVisibleWindow)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        return isWindows
            && allowVisibleWindow
            && !startInfo.UseShellExecute
            && !startInfo.CreateNoWindow
            && !startInfo.RedirectStandardInput
            && !startInfo.RedirectStandardOutput
            && !startInfo.RedirectStandardError;
    }

    internal static string BuildCommandLine(System.Diagnostics.ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(startInfo.FileName);
        var executable = startInfo.FileName.Trim();
        // A file name already wrapped in quotes is kept as is; otherwise it is quoted, so
        // C:\Program Files\x.exe stays one token.
        var quotedExecutable = executable.Length >= 2
            && executable[0] == '"'
            && executable[^1] == '"'
            ? executable
            : "\"" + executable + "\"";
        // A non-empty ArgumentList wins and each item is quoted. Otherwise the Arguments string is
        // appended verbatim.
        return startInfo.ArgumentList.Count > 0
            ? quotedExecutable + " " + string.Join(
                " ",
                startInfo.ArgumentList.Select(QuoteArgument))
            : string.IsNullOrEmpty(startInfo.Arguments)
                ? quotedExecutable
                : quotedExecutable + " " + startInfo.Arguments;
    }

    internal static string BuildEnvironmentBlock(System.Diagnostics.ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // A Win32 Unicode block replaces, rather than overlays, the creating
        // process environment; ProcessStartInfo.Environment already holds the
        // inherited variables together with any explicit changes.
        return string.Join('\0', startInfo.Environment
            .Where(pair => pair.Value is not null)
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Key + "=" + pair.Value)) + "\0\0";
    }

    internal static System.Diagnostics.Process Start(
        System.Diagnostics.ProcessStartInfo startInfo,
        Action<System.Diagnostics.Process>? beforeResume = null,
        short showWindow = SwShowNormal)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        ArgumentException.ThrowIfNullOrWhiteSpace(startInfo.FileName);

        var startup = new StartupInfo
        {
            Size = Marshal.SizeOf<StartupInfo>(),
            Flags = StartfUseShowWindow,
            Show = showWindow,
        };
        // A rooted path to an existing file is passed as the image name. Otherwise the image is
        // null, and CreateProcessW takes the program from the first command-line token and
        // searches for it.
        var image = Path.IsPathRooted(startInfo.FileName) && File.Exists(startInfo.FileName)
            ? startInfo.FileName
            : null;
        // The command line is passed as a StringBuilder because CreateProcessW may write into that
        // buffer.
        var commandLine = new StringBuilder(BuildCommandLine(startInfo));
        var environment = BuildEnvironmentBlock(startInfo);
        var workingDirectory = string.IsNullOrWhiteSpace(startInfo.WorkingDirectory)
            ? null
            : startInfo.WorkingDirectory;

        var flags = CreateSuspended | CreateNewConsole | CreateUnicodeEnvironment;
        if (!CreateProcessW(
            image,
            commandLine,
            processSecurity: 0,
            threadSecurity: 0,
            inheritHandles: false,
            flags,
            environment,
            workingDirectory,
            ref startup,
            out var child))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        System.Diagnostics.Process? process = null;
        try
        {
            // The hook runs while the primary thread is still suspended, so none of the child's
            // own code has executed yet.
            process = System.Diagnostics.Process.GetProcessById(child.ProcessId);
            beforeResume?.Invoke(process);
            if (ResumeThread(child.Thread) == uint.MaxValue)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return process;
        }
        catch
        {
            // Any failure after creation, including one thrown by the hook, kills the child with
            // exit code 1 and disposes the wrapper before rethrowing.
            if (child.Process != 0)
            {
                try { TerminateProcess(child.Process, 1); } catch { }
            }
            process?.Dispose();
            throw;
        }
        finally
        {
            // The raw handles from CreateProcessW are closed on every path; the returned Process
            // was opened separately by id.
            if (child.Thread != 0) CloseHandle(child.Thread);
            if (child.Process != 0) CloseHandle(child.Process);
        }
    }

    /// <summary>
    /// Backslashes are counted and emitted only once the next character is known. Before a quote
    /// they are doubled plus one, before other characters they are kept, and at the end they are
    /// doubled ahead of the closing quote. So a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\",
    /// and an empty value becomes "".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var builder = new StringBuilder().Append('"');
        var slashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                slashes++;
                continue;
            }

            builder.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            builder.Append(c);
            slashes = 0;
        }

        return builder.Append('\\', slashes * 2).Append('"').ToString();
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(
        string? image,
        StringBuilder command,
        nint processSecurity,
        nint threadSecurity,
        bool inheritHandles,
        uint flags,
        string? environment,
        string? directory,
        ref StartupInfo info,
        out ProcessInformation child);

    [DllImport("kernel32", SetLastError = true)]
    private static extern uint ResumeThread(nint thread);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private const uint CreateSuspended = 0x00000004;
    private const uint CreateNewConsole = 0x00000010;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const int StartfUseShowWindow = 0x00000001;
    private const short SwShowNormal = 1;

    private struct ProcessInformation
    {
        public nint Process;
        public nint Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// Field order follows the Win32 STARTUPINFOW layout, and Start sets Size from Marshal.SizeOf
    /// so the native side sees the matching size.
    /// </summary>
    private struct StartupInfo
    {
        public int Size;
        public nint Reserved;
        public nint Desktop;
        public nint Title;
        public int X, Y, Width, Height, ConsoleWidth, ConsoleHeight, Fill;
        public int Flags;
        public short Show;
        public short ReservedSize;
        public nint ReservedData;
        public nint StdInput, StdOutput, StdError;
    }
}
