/*
 * Launches an MCP server as a child process and exposes its standard input and output as a client
 * transport, tying the process lifetime to the session it returns. ConnectAsync builds a
 * ProcessStartInfo from the options, starts the child, starts draining standard error, then wraps
 * the child's stdin and stdout base streams in a StreamClientTransport and connects it. The
 * connected transport is wrapped in OwnedSession, which forwards messages unchanged and, when
 * disposed, stops the child before disposing the inner transport and the process handle. If
 * anything fails after the child has started, the same stop-and-dispose path runs before the
 * exception propagates.
 */
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SydeTor.Abstractions.Processes;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Owns the EXACT child whose streams are handed to ModelContextProtocol. This closes the race
/// window of disposing a cloned StartInfo and avoids the SDK process-name fallback entirely: the
/// returned session is bound to the same process instance whether or not standard output reaches EOF.
/// </summary>
internal sealed class ChildProcessStdioTransport : IClientTransport
{
    readonly StdioClientTransportOptions _options;

    public ChildProcessStdioTransport(StdioClientTransportOptions options) => _options = options;

    public string Name => _options.Name ?? _options.Command;

    internal static ProcessStartInfo BuildStartInfo(StdioClientTransportOptions options)
    {
        // All three streams are redirected because the session writes stdin and reads stdout and
        // stderr; UTF-8 without a BOM keeps a byte-order mark from preceding the first JSON-RPC
        // message.
        var startInfo = new ProcessStartInfo
        {
            FileName = options.Command,
            WorkingDirectory = options.WorkingDirectory ?? string.Empty,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        // ArgumentList passes each argument as its own item, so arguments containing spaces need
        // no manual quoting.
        foreach (var argument in options.Arguments ?? [])
            startInfo.ArgumentList.Add(argument);
        // With inheritance off, the child sees only the configured variables; with it on,
        // configured entries override inherited ones that share a key.
        if (!options.InheritEnvironmentVariables)
            startInfo.Environment.Clear();
        if (options.EnvironmentVariables is not null)
            foreach (var (key, value) in options.EnvironmentVariables)
                startInfo.Environment[key] = value;

        return startInfo;
    }

    public async Task<ITransport> ConnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var child = ChildProcessLauncher.Start(BuildStartInfo(_options));
        try
        {
            // Reading stderr asynchronously keeps the child from blocking once its stderr pipe
            // buffer fills.
            child.BeginErrorReadLine();
            // Because this check comes after the start, a cancellation that arrives during launch
            // still tears the child down through the catch block.
            cancellationToken.ThrowIfCancellationRequested();
            var innerFactory = new StreamClientTransport(
                child.StandardInput.BaseStream,
                child.StandardOutput.BaseStream);
            var inner = await innerFactory.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return new OwnedSession(inner, child, _options.ShutdownTimeout);
        }
        catch
        {
            // The handle is disposed even if stopping throws, and the bare throw then rethrows the
            // original exception.
            try { await StopChildAsync(child, _options.ShutdownTimeout).ConfigureAwait(false); }
            finally { child.Dispose(); }
            throw;
        }
    }

    /// <summary>
    /// Closing stdin signals EOF so the server can exit on its own within the grace period;
    /// otherwise the whole tree is killed and given one more second. With a 5-second grace, this
    /// takes at most about 6 seconds.
    /// </summary>
    static async Task StopChildAsync(IChildProcess child, TimeSpan grace)
    {
        // Stdin may already be closed or its pipe broken if the child has exited.
        try { child.StandardInput.Close(); } catch (IOException) { } catch (ObjectDisposedException) { }
        using var graceful = new CancellationTokenSource(grace);
        try { await child.WaitForExitAsync(graceful.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            child.Kill(entireProcessTree: true);
            using var killed = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await child.WaitForExitAsync(killed.Token).ConfigureAwait(false);
        }
    }

    sealed class OwnedSession : ITransport, IAsyncDisposable
    {
        readonly ITransport _inner;
        readonly IChildProcess _child;
        readonly TimeSpan _shutdownTimeout;
        int _disposed;

        public OwnedSession(ITransport inner, IChildProcess child, TimeSpan shutdownTimeout)
        {
            _inner = inner;
            _child = child;
            _shutdownTimeout = shutdownTimeout;
        }

        public string? SessionId => _inner.SessionId;
        public ChannelReader<JsonRpcMessage> MessageReader => _inner.MessageReader;

        public Task SendMessageAsync(
            JsonRpcMessage message, CancellationToken cancellationToken = default) =>
            _inner.SendMessageAsync(message, cancellationToken);

        public async ValueTask DisposeAsync()
        {
            // Only the first caller sees 0, so repeated or concurrent disposal runs the shutdown
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // The child is stopped before the inner transport is disposed, and the nested finally
            // blocks dispose the process handle even if either step throws.
            try { await StopChildAsync(_child, _shutdownTimeout).ConfigureAwait(false); }
            finally
            {
                try { await _inner.DisposeAsync().ConfigureAwait(false); }
                finally { _child.Dispose(); }
            }
        }
    }
}
