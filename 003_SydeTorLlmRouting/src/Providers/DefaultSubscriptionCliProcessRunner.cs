/*
 * Runs a subscription command-line tool as a child process: the arguments go in as an argument
 * list (a Windows batch file through WindowsBatchLaunch), the request's standard input is written
 * and closed, and standard output and error are read up to the configured number of characters.
 * The child is registered in a ChildProcessLifetimeContainment under the run's workload key, so a
 * run past its time limit (reported as a TimeoutException) or a cancelled call leaves no process
 * tree behind. The run's containment file (the prompt, for example) is deleted when it ends. Each
 * finished run is handed to the diagnostic sink when there is one.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.Diagnostics;
using SydeTor.Abstractions.Processes;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.Providers;

public sealed class DefaultSubscriptionCliProcessRunner : ISubscriptionCliProcessRunner
{
    private readonly IProcessRunDiagnosticSink? _diagnosticSink;
    private readonly int _maximumOutputCharacters;

    public DefaultSubscriptionCliProcessRunner(IProcessRunDiagnosticSink? diagnosticSink, IOptions<SubscriptionCliProviderOptions>? options)
    {
        _diagnosticSink = diagnosticSink;
        _maximumOutputCharacters = options?.Value.MaximumOutputCharacters ?? new SubscriptionCliProviderOptions().MaximumOutputCharacters;
    }

    /// <summary>The containment workload a run belongs to; null leaves it to LegacyContainmentWorkloadKey.</summary>
    public Func<SubscriptionCliProcessRequest, string?>? ContainmentWorkloadKeySelector { get; init; }

    /// <summary>The workload of runs the selector does not place; when null, the run's provider names it.</summary>
    public string? LegacyContainmentWorkloadKey { get; init; }

    public async Task<SubscriptionCliProcessResult> RunAsync(SubscriptionCliProcessRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var key = ContainmentWorkloadKeySelector?.Invoke(request) ?? LegacyContainmentWorkloadKey
            ?? "subscription-cli-" + (request.ProviderName ?? Path.GetFileNameWithoutExtension(request.FileName));
        var started = Stopwatch.GetTimestamp();
        int? exitCode = null;
        var timedOut = false;
        var truncated = false;
        try
        {
            var info = CreateStartInfo(request);
            request.ValidateFinalLaunch?.Invoke(info);
            using var process = new Process { StartInfo = info };
            process.Start();
            // Disposed last, it kills whatever of the tree still runs.
            using var containment = ChildProcessLifetimeContainment.Register(process, key, job: null, logger: null,
                $"{request.ProviderName ?? Path.GetFileName(request.FileName)} {request.Operation}");
            var output = ReadBoundedAsync(process.StandardOutput);
            var error = ReadBoundedAsync(process.StandardError);
            try
            {
                if (request.StandardInput is not null)
                    await process.StandardInput.WriteAsync(request.StandardInput.AsMemory(), ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The tool closed its input early; its exit code and output tell why.
            }
            finally
            {
                process.StandardInput.Close();
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(request.Timeout);
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                ct.ThrowIfCancellationRequested();
                timedOut = true;
                throw new TimeoutException($"{Path.GetFileName(request.FileName)} did not finish within {request.Timeout.TotalSeconds:0} s.");
            }

            var standardOutput = await output.ConfigureAwait(false);
            var standardError = await error.ConfigureAwait(false);
            exitCode = process.ExitCode;
            truncated = standardOutput.Truncated || standardError.Truncated;
            return new SubscriptionCliProcessResult(process.ExitCode, standardOutput.Text, standardError.Text, truncated);
        }
        finally
        {
            if (request.ContainmentFilePath is { } containmentFile)
            {
                try { File.Delete(containmentFile); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            _diagnosticSink?.Record(new ProcessRunDiagnostic(request.FileName, request.ProviderName, request.Operation.ToString(),
                exitCode, Stopwatch.GetElapsedTime(started), timedOut, truncated));
        }
    }

    private static ProcessStartInfo CreateStartInfo(SubscriptionCliProcessRequest request)
    {
        var info = new ProcessStartInfo
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = request.WorkingDirectory
        };
        // The exact environment replaces the host's before the launch adds its own values.
        if (request.ChildEnvironmentSnapshot is { } environment)
        {
            info.Environment.Clear();
            foreach (var (name, value) in environment)
                info.Environment[name] = value;
        }

        if (WindowsBatchLaunch.IsBatchFile(request.FileName))
        {
            WindowsBatchLaunch.Configure(info, request.FileName, request.Arguments);
        }
        else
        {
            info.FileName = request.FileName;
            foreach (var argument in request.Arguments)
                info.ArgumentList.Add(argument);
        }

        return info;
    }

    /// <summary>Reads to the end so the tool never blocks on a full pipe, keeping only the first characters.</summary>
    private async Task<SubscriptionCliBoundedTextCapture> ReadBoundedAsync(StreamReader reader)
    {
        var text = new StringBuilder();
        var truncated = false;
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            var room = _maximumOutputCharacters - text.Length;
            if (read > room) truncated = true;
            if (room > 0) text.Append(buffer, 0, Math.Min(read, room));
        }

        return new SubscriptionCliBoundedTextCapture(text.ToString(), truncated);
    }
}
