/*
 * RunAsync configures and launches the child, then two pump tasks drain stdout and stderr into
 * locked builders and stamp a shared lastActivity tick. The main loop compares that tick with the
 * clock while awaiting exit, and kills the tree on silence or cancellation. It waits for both
 * pumps before reading the text.
 */
using System.Diagnostics;
using System.Text;
using SydeTor.Abstractions.Processes;

namespace SydeTor.Agent.CodingTasks;

/// <summary>
/// Starts the process directly (never through a shell), writes the whole stdin text and closes it,
/// and collects stdout and stderr. The timeout counts silence: while the child keeps writing it
/// keeps running, and once it has been quiet for the whole timeout its process tree is killed.
/// </summary>
public sealed class DefaultCodingTaskProcessRunner : ICodingTaskProcessRunner
{
    public async Task<CodingTaskProcessResult> RunAsync(CodingTaskProcessRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var info = new ProcessStartInfo(request.FileName)
        {
            WorkingDirectory = request.WorkingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Each argument goes into ArgumentList as its own element, so one that holds spaces stays
        // one argument.
        foreach (var argument in request.Arguments) info.ArgumentList.Add(argument);
        if (request.Environment is { } environment)
            foreach (var (name, value) in environment)
            {
                // A null value removes an inherited variable; any other value adds or overwrites
                // it.
                if (value is null) info.Environment.Remove(name);
                else info.Environment[name] = value;
            }

        using var process = ChildProcessLauncher.Start(info)
            ?? throw new InvalidOperationException($"'{request.FileName}' did not start.");
        // The clock starts at launch, so a child that never writes is killed one full timeout
        // after start.
        long lastActivity = Environment.TickCount64;
        var output = new StringBuilder();
        var error = new StringBuilder();
        // Both pumps start before stdin is written, so a child that fills its output pipe while
        // reading input cannot stall the write.
        var readOutput = PumpAsync(process.StandardOutput, output);
        var readError = PumpAsync(process.StandardError, error);

        try
        {
            if (request.StandardInput is { } input)
                await process.StandardInput.WriteAsync(input.AsMemory(), ct).ConfigureAwait(false);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The child may exit before reading its input; its own output says why.
        }

        // A zero or negative timeout becomes 1 ms, so the child is killed almost at once.
        var timeoutMs = (long)Math.Max(1, request.Timeout.TotalMilliseconds);
        var exited = process.WaitForExitAsync(CancellationToken.None);
        var timedOut = false;
        try
        {
            while (!exited.IsCompleted)
            {
                var idle = Environment.TickCount64 - Interlocked.Read(ref lastActivity);
                if (idle >= timeoutMs)
                {
                    timedOut = true;
                    Kill(process);
                    break;
                }
                // Waits until exit or until the remaining quiet time runs out, capped at one
                // second: with a 5000 ms timeout and 4300 ms idle it waits 700 ms.
                await Task.WhenAny(exited, Task.Delay(TimeSpan.FromMilliseconds(Math.Min(1000, timeoutMs - idle)), ct))
                    .ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            throw;
        }

        await exited.ConfigureAwait(false);
        await Task.WhenAll(readOutput, readError).ConfigureAwait(false);
        // A timed-out child reports -1 instead of the exit code its kill produced.
        return new CodingTaskProcessResult(timedOut ? -1 : process.ExitCode, Text(output), Text(error), timedOut);

        async Task PumpAsync(StreamReader reader, StringBuilder sink)
        {
            var buffer = new char[4096];
            int read;
            while ((read = await reader.ReadAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false)) > 0)
            {
                lock (sink) sink.Append(buffer, 0, read);
                Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
            }
        }
    }

    private static string Text(StringBuilder sink)
    {
        lock (sink) return sink.ToString();
    }

    private static void Kill(IChildProcess process)
    {
        // A child that exits between the check and the kill, or cannot be killed, leaves nothing
        // to do, so those exceptions are ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
