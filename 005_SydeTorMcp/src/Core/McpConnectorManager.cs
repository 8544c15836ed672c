/*
 * Manages client connections to MCP servers. It builds a transport (from an injected factory, a
 * stdio child process, or HTTP pinned to one origin), connects a client, and registers it under a
 * fresh Guid; listing tools, calling tools and disconnecting all look the connection up by that
 * id. Connect calls with identical options share one attempt, found by a hashed key and a shared
 * Lazy task. Each connection's liveness is a single atomic flag that transport closure,
 * transport-level RPC failures and successful RPCs flip, so ConnectionsChanged fires once per
 * transition. Disposal and registration share a lock, so a connect that finishes after disposal
 * closes its own client.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SydeTor.Abstractions.Security;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Core;

public class McpConnectorManager : IMcpConnectorManager
{
    private readonly ILogger<McpConnectorManager> _logger;
    private bool _disposed;
    /// <summary>
    /// Mission bindings are consulted in order by AuthorizeMissionAsync; an empty list means every
    /// authorization falls back to the unclassified check.
    /// </summary>
    private readonly IReadOnlyList<IMcpMissionBinding> _missionBindings;

    /// <summary>
    /// Entries leave only through DisconnectAsync or DisposeAsync; a faulted connection stays here
    /// with IsAlive false until it is explicitly disconnected.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ManagedConnection> _connections = new();
    /// <summary>
    /// Keyed by the hex SHA-256 from BuildConnectKey; an entry lives only while its connect attempt
    /// runs, because ConnectCoreAsync removes it in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<Guid>>> _inFlightConnects = new(StringComparer.Ordinal);
    /// <summary>
    /// Makes the _disposed check in ConnectUnguardedAsync atomic with the snapshot-and-clear in
    /// DisposeAsync, so no connection can be added after that snapshot is taken.
    /// </summary>
    private readonly object _lifecycleLock = new();

    public McpConnectorManager(ILogger<McpConnectorManager> logger, IEnumerable<IMcpMissionBinding>? missionBindings = null)
    {
        _logger = logger;
        // The bindings are copied to an array once, and a null sequence becomes an empty array.
        _missionBindings = missionBindings?.ToArray() ?? [];
    }

    public event EventHandler<McpConnectionChangedEventArgs>? ConnectionsChanged;

    /// <summary>
    /// When set and it returns a non-null transport, that transport replaces stdio/HTTP selection;
    /// returning null falls through to the normal selection by TransportType.
    /// </summary>
    internal Func<McpConnectorOptions, IClientTransport>? TransportFactory { get; set; }

    private sealed class ManagedConnection
    {
        /// <summary>
        /// Kept as an int (1 alive, 0 not) so Interlocked.Exchange can flip it; a new connection
        /// starts alive.
        /// </summary>
        private int _alive = 1;

        public ManagedConnection(Guid connectionId, string name, string transportType, McpConnectorOptions options, DateTime connectedAt)
        {
            ConnectionId = connectionId;
            Name = name;
            TransportType = transportType;
            Options = options;
            Credentials = McpCredentialRedactor.FromOptions(options);
            ConnectedAt = connectedAt;
        }

        public Guid ConnectionId { get; }
        public string Name { get; }
        public string TransportType { get; }
        public McpConnectorOptions Options { get; }
        public McpCredentialRedactor Credentials { get; }
        public DateTime ConnectedAt { get; }
        public McpClient? Client { get; set; }
        public int ToolCount { get; set; }

        /// <summary>
        /// Written from transport completion callbacks and read from RPC paths on other threads.
        /// TransportClosed is set when the message reader completes, Connected once the client
        /// handshake returns, and Closing before any deliberate disposal.
        /// </summary>
        public volatile bool TransportClosed;
        public volatile bool Connected;
        public volatile bool Closing;

        public bool IsAlive => Volatile.Read(ref _alive) == 1;

        /// <summary>
        /// Returns true only when the value actually changed. Example: with _alive at 1,
        /// TrySetAlive(false) gets back 1, and 1 != 0 gives true; a second TrySetAlive(false) gets
        /// back 0, and 0 == 0 gives false, so callers publish each transition once.
        /// </summary>
        public bool TrySetAlive(bool alive)
        {
            return Interlocked.Exchange(ref _alive, alive ? 1 : 0) != (alive ? 1 : 0);
        }
    }

    // Redirects are not followed by the inner handler, so every request, a redirect target included,
    // passes the origin check below.
    private sealed class OriginBoundHandler(Uri origin) : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        // Scheme and Authority must match exactly, and Authority includes any explicit port, so a
        // different port or a downgrade from https to http is rejected, as is any URI carrying
        // user info. The boundary check that follows always names the configured origin, not the
        // individual request path.
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            var target = request.RequestUri;
            if (target is null
                || target.Scheme != origin.Scheme
                || target.Authority != origin.Authority
                || target.UserInfo.Length != 0)
                throw new HttpRequestException("MCP transport attempted to leave its configured origin.");
            await ExecutionResourceBoundary.CheckAsync(new ExecutionResourceAction(
                "mcp.transport", "Endpoint",
                origin.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped),
                "Inspect"), ct);
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Observes a live transport's lifecycle without changing its request routing.
    /// </summary>
    private sealed class ObservedClientTransport(IClientTransport inner, Action onClosed) : IClientTransport
    {
        public string Name => inner.Name;

        /// <summary>
        /// The continuation runs when the reader completes for any reason (normal end, fault or
        /// cancellation), so onClosed fires on every kind of transport end.
        /// </summary>
        public async Task<ITransport> ConnectAsync(CancellationToken cancellationToken = default)
        {
            var transport = await inner.ConnectAsync(cancellationToken);
            _ = transport.MessageReader.Completion.ContinueWith(t =>
            {
                // Observe the exception so a faulted completion can't raise UnobservedTaskException.
                _ = t.Exception;
                onClosed();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return transport;
        }
    }

    /// <summary>
    /// Caps how long DisposeAsync waits for all clients together, not for each one.
    /// </summary>
    internal static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Passed to the stdio transport as its ShutdownTimeout when the child process is stopped.
    /// </summary>
    internal static readonly TimeSpan StdioShutdownTimeout = TimeSpan.FromSeconds(1);

    // Common tool directories appended as a last-resort fallback; callers
    // should pass an explicit PATH when they have one.
    private static readonly string[] AdditionalPathDirs = BuildAdditionalPathDirs();

    /// <summary>
    /// Home-relative entries are computed once, when the type is initialized, from the user profile
    /// folder at that time.
    /// </summary>
    private static string[] BuildAdditionalPathDirs()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new List<string>
        {
            "/opt/homebrew/bin",
            "/usr/local/bin",
            Path.Combine(home, ".local", "bin"),
            Path.Combine(home, ".cargo", "bin"),
            Path.Combine(home, ".bun", "bin"),
            "/usr/bin",
            "/bin",
        }.ToArray();
    }

    /// <summary>
    /// On Windows the command is returned unchanged. On macOS the whole lookup is delegated and the
    /// result must exist as a file, or FileNotFoundException is thrown. Elsewhere a command
    /// containing a separator is used verbatim; a bare name is looked up in PATH and then in the
    /// fallback directories. Example: "node" with PATH "/a:/b" and only /b/node present resolves to
    /// "/b/node".
    /// </summary>
    internal static string ResolveCommand(string command, string? workingDirectory = null, string? searchPath = null)
    {
        if (string.IsNullOrWhiteSpace(command)) return command;

        if (OperatingSystem.IsWindows()) return command;

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            // BuildStdioTransportOptions passes the PATH it built for the child, so the macOS
            // lookup searches the child's PATH rather than this process's.
            var appleSearchPath = searchPath ?? string.Join(Path.PathSeparator, EnumerateSearchDirs());
            var resolved = SydeTor.Abstractions.Processes.AppleSiliconExecutable.ResolveCompatiblePath(
                command,
                workingDirectory,
                appleSearchPath);
            if (!File.Exists(resolved))
                throw new FileNotFoundException("Apple Silicon MCP executable could not be resolved: " + command, command);
            return resolved;
        }

        // Names with a slash, such as "./server" or "/usr/bin/node", are not searched.
        if (command.Contains('/') || command.Contains(Path.DirectorySeparatorChar)) return command;

        foreach (var dir in EnumerateSearchDirs())
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            var candidate = Path.Combine(dir, command);
            if (File.Exists(candidate)) return candidate;
        }

        // An unresolved bare name is handed on unchanged, leaving resolution or failure to process
        // start.
        return command;
    }

    /// <summary>
    /// PATH entries are yielded before the fallback directories, so a match on the user's PATH
    /// wins. Duplicates are not removed, and empty entries are skipped by the caller.
    /// </summary>
    private static IEnumerable<string> EnumerateSearchDirs()
    {
        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(pathVar))
        {
            foreach (var dir in pathVar.Split(Path.PathSeparator))
                yield return dir;
        }

        foreach (var dir in AdditionalPathDirs)
            yield return dir;
    }


    internal static readonly string[] AllowedEnvironmentNames =
    [
        "PATH", "PATHEXT", "HOME", "USERPROFILE", "HOMEDRIVE", "HOMEPATH", "USER", "USERNAME",
        "LOGNAME", "PWD", "SHELL", "ComSpec", "TEMP", "TMP", "TMPDIR", "SystemRoot", "SystemDrive", "windir",
        "APPDATA", "LOCALAPPDATA", "ProgramData", "PUBLIC", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432",
        "CommonProgramFiles", "CommonProgramFiles(x86)", "CommonProgramW6432",
        "LANG", "LANGUAGE", "TERM", "TERM_PROGRAM", "COLORTERM",
        "OS", "PROCESSOR_ARCHITECTURE", "NUMBER_OF_PROCESSORS",
        "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY", "ALL_PROXY",
        "SSL_CERT_FILE", "SSL_CERT_DIR", "REQUESTS_CA_BUNDLE", "NODE_EXTRA_CA_CERTS",
        "JAVA_HOME", "VIRTUAL_ENV", "CARGO_HOME", "RUSTUP_HOME", "GOPATH", "GOROOT",
    ];

    // Variable-name prefixes that are safe to inherit wholesale.
    internal static readonly string[] AllowedEnvironmentPrefixes =
    [
        "LC_", "XDG_", "DOTNET_", "NODE_", "NPM_CONFIG_", "NVM_", "UV_",
        "PYTHON", "CONDA_", "PIP_", "BUN_", "DENO_",
    ];

    /// <summary>
    /// Both exact names and prefixes compare case-insensitively. Example: "lc_all" matches the
    /// "LC_" prefix, and "PYTHONPATH" matches "PYTHON"; null or empty names are never allowed.
    /// </summary>
    internal static bool IsEnvironmentVariableAllowed(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var exact in AllowedEnvironmentNames)
        {
            if (string.Equals(exact, name, StringComparison.OrdinalIgnoreCase)) return true;
        }

        foreach (var prefix in AllowedEnvironmentPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Only allow-listed variables from this process are kept. PATH is then rebuilt with the
    /// fallback directories, and the caller's own variables are applied last.
    /// </summary>
    internal static Dictionary<string, string> BuildEnvironment(Dictionary<string, string>? userEnv)
    {
        var allowed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry kvp in Environment.GetEnvironmentVariables())
        {
            if (kvp.Key is not string name || kvp.Value is not string value) continue;
            if (!IsEnvironmentVariableAllowed(name)) continue;
            // Values beginning with "() " are the form bash uses for exported function
            // definitions; such values are dropped even when the name is allowed.
            if (value.StartsWith("() ", StringComparison.Ordinal)) continue;
            allowed[name] = value;
        }

        // Keeps the process PATH order and appends only fallback directories that exist and are
        // not already listed. Example: PATH "/usr/bin" with /usr/local/bin present yields
        // "/usr/bin" followed by "/usr/local/bin".
        var pathDirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        foreach (var dir in AdditionalPathDirs)
        {
            if (Directory.Exists(dir) && !pathDirs.Contains(dir)) pathDirs.Add(dir);
        }

        // The dictionary ignores case, so removing "Path" drops whichever casing the host used
        // (Windows often has "Path"), leaving a single key spelled "PATH".
        allowed.Remove("Path");
        allowed["PATH"] = string.Join(Path.PathSeparator, pathDirs);
        if (OperatingSystem.IsWindows())
            allowed["NoDefaultCurrentDirectoryInExePath"] = "1";
        if (userEnv is not null)
        {
            // Caller entries bypass the allow list and overwrite anything above, including the
            // rebuilt PATH.
            foreach (var kvp in userEnv) allowed[kvp.Key] = kvp.Value;
        }

        return allowed;
    }

    /// <summary>
    /// Throws when Command is blank. The working directory defaults to the user profile, and
    /// InheritEnvironmentVariables is false, so the child sees only the dictionary built here.
    /// </summary>
    internal static StdioClientTransportOptions BuildStdioTransportOptions(McpConnectorOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Command))
            throw new ArgumentException("Command is required for stdio transport", nameof(options));

        var workingDir = string.IsNullOrWhiteSpace(options.WorkingDirectory)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : options.WorkingDirectory;
        var env = BuildEnvironment(options.EnvironmentVariables);
        // Resolution uses the child's PATH, so a PATH supplied in EnvironmentVariables also
        // decides which executable is found.
        var resolved = ResolveCommand(options.Command, workingDir, env["PATH"]);

        return new StdioClientTransportOptions
        {
            Name = options.Name,
            Command = resolved,
            Arguments = options.Arguments ?? [],
            WorkingDirectory = workingDir,
            InheritEnvironmentVariables = false,
            EnvironmentVariables = env,
            ShutdownTimeout = StdioShutdownTimeout,
        };
    }

    /// <summary>
    /// Authorization runs before deduplication, so a caller that joins an in-flight attempt is
    /// still checked itself. The attempt then runs on the first caller's token; joiners use
    /// WaitAsync so that cancelling their own token stops only their wait, not the shared connect.
    /// </summary>
    public async Task<Guid> ConnectAsync(McpConnectorOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ObjectDisposedException.ThrowIf(_disposed, this);

        await AuthorizeMissionAsync(options, null, new Dictionary<string, object?>(), ct);

        var key = BuildConnectKey(options);
        Lazy<Task<Guid>>? ours = null;
        // The factory captures its own Lazy, so ConnectCoreAsync can later remove exactly this
        // entry and not one added by a later attempt.
        ours = new Lazy<Task<Guid>>(
            () => ConnectCoreAsync(options, key, ours!, ct),
            LazyThreadSafetyMode.ExecutionAndPublication);

        // If another Lazy already sits under this key, ours is discarded unevaluated, and no
        // second connect starts.
        var lazy = _inFlightConnects.GetOrAdd(key, ours);
        if (!ReferenceEquals(lazy, ours))
        {
            _logger.LogDebug(
                "ConnectAsync for MCP server '{Name}' joined an identical in-flight connect instead of starting a second one",
                options.Name);
            return await lazy.Value.WaitAsync(ct);
        }

        return await ours.Value;
    }

    /// <summary>
    /// The filter lets cancellation requested through this attempt's own token pass through
    /// unlogged. Every other failure is logged with a redacted message; when SafeException returns
    /// the same instance it is rethrown with its stack intact, otherwise the returned exception is
    /// thrown instead.
    /// </summary>
    private async Task<Guid> ConnectCoreAsync(
        McpConnectorOptions options, string connectKey, Lazy<Task<Guid>> self, CancellationToken ct)
    {
        var credentialRedactor = McpCredentialRedactor.FromOptions(options);
        try
        {
            return await ConnectUnguardedAsync(options, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Failed to connect to MCP server '{Name}' ({Transport}): {Message}",
                options.Name, options.TransportType, credentialRedactor.Redact(ex.Message));

            var safe = credentialRedactor.SafeException(ex);
            if (ReferenceEquals(safe, ex))
                throw;
            throw safe;
        }
        finally
        {
            // Only one attempt at a time per configuration, but never remove a newer owner.
            _inFlightConnects.TryRemove(new KeyValuePair<string, Lazy<Task<Guid>>>(connectKey, self));
        }
    }

    /// <summary>
    /// Picks the transport, creates the client, then registers it. A failure before registration
    /// leaves nothing in _connections.
    /// </summary>
    private async Task<Guid> ConnectUnguardedAsync(McpConnectorOptions options, CancellationToken ct)
    {
        IClientTransport transport;
        string transportLabel;

        // The injected transport's label falls back to "in-process" when TransportType is blank,
        // or is the lower-cased type otherwise.
        if (TransportFactory is { } factory && factory(options) is { } injected)
        {
            transport = injected;
            transportLabel = string.IsNullOrWhiteSpace(options.TransportType)
                ? "in-process"
                : options.TransportType.ToLowerInvariant();
        }
        else if (McpTransportTypes.IsStdio(options.TransportType))
        {
            var stdioOptions = BuildStdioTransportOptions(options);
            // macOS uses ChildProcessStdioTransport, and every other OS uses the SDK's stdio
            // transport with the same options.
            transport = OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
                ? new ChildProcessStdioTransport(stdioOptions)
                : new ModelContextProtocol.Client.StdioClientTransport(stdioOptions);
            transportLabel = McpTransportTypes.Stdio;
        }
        else if (McpTransportTypes.IsHttp(options.TransportType))
        {
            var endpoint = ParseHttpEndpoint(options.Url);
            var httpOptions = new HttpClientTransportOptions
            {
                Name = options.Name,
                Endpoint = endpoint,
                TransportMode = ResolveHttpTransportMode(options.TransportType),
                AdditionalHeaders = BuildHttpHeaders(options),
            };
            // The transport owns this HttpClient, and every request it sends, redirects included,
            // passes through the origin check for the parsed endpoint.
            transport = new HttpClientTransport(httpOptions,
                new HttpClient(new OriginBoundHandler(endpoint)), ownsHttpClient: true);
            transportLabel = options.TransportType.ToLowerInvariant();
        }
        else
        {
            throw new NotSupportedException(
                $"Transport type '{options.TransportType ?? "(missing)"}' is not supported. " +
                $"Use one of {McpTransportTypes.SupportedList}.");
        }

        // The connection object exists before the handshake so the notification handler and the
        // close callback can capture it. Connected stays false until CreateAsync returns, so a
        // transport that closes during the handshake raises no Faulted event.
        var connectionId = Guid.NewGuid();
        var managed = new ManagedConnection(
            connectionId, options.Name, transportLabel, options, DateTime.UtcNow);

        var clientOptions = new McpClientOptions
        {
            Handlers = new McpClientHandlers
            {
                // Server-initiated notification: the server's tool catalog changed, so a cached
                // tool list for this connection is stale until the next ListToolsAsync.
                NotificationHandlers =
                [
                    new(NotificationMethods.ToolListChangedNotification, (_, _) =>
                    {
                        OnToolListChanged(managed);
                        return default;
                    }),
                ],
            },
        };

        var observedTransport = new ObservedClientTransport(transport, () => OnTransportClosed(managed));

        // An exception here, including cancellation, propagates to ConnectCoreAsync before
        // anything is registered.
        var client = await McpClient.CreateAsync(observedTransport, clientOptions, cancellationToken: ct);

        managed.Client = client;
        managed.Connected = true;

        bool registered;
        // If DisposeAsync has already taken its snapshot, this client would never be disposed by
        // it, so it is closed here instead. Closing is set first so the close callback does not
        // report the shutdown as a fault.
        lock (_lifecycleLock)
        {
            registered = !_disposed;
            if (registered) _connections[connectionId] = managed;
        }
        if (!registered)
        {
            managed.Closing = true;
            await DisposeClientQuietlyAsync(client, connectionId);
            throw new ObjectDisposedException(nameof(McpConnectorManager));
        }
        _logger.LogInformation("Connected to MCP server '{Name}' via {Transport} [ConnectionId={Id}]",
            options.Name, options.TransportType, connectionId);

        // Raised outside the lock, so handlers run without holding _lifecycleLock.
        RaiseChanged(managed, McpConnectionChangeKind.Connected);
        return connectionId;
    }

    /// <summary>
    /// Unknown or already removed ids are ignored, so repeated calls are harmless. Closing is set
    /// before disposal so the close callback stays silent, and Disconnected is raised only after
    /// the client has been disposed.
    /// </summary>
    public async Task DisconnectAsync(Guid connectionId, CancellationToken ct = default)
    {
        if (_connections.TryRemove(connectionId, out var managed))
        {
            _logger.LogInformation(
                "Disconnecting from MCP server '{Name}' [ConnectionId={Id}]",
                managed.Name, connectionId);
            managed.Closing = true;
            await DisposeClientQuietlyAsync(managed.Client, connectionId);
            RaiseChanged(managed, McpConnectionChangeKind.Disconnected);
        }
    }

    /// <summary>
    /// Returns a point-in-time snapshot. ToolCount is 0 until the first successful ListToolsAsync
    /// and is not refreshed by tool-list change notifications.
    /// </summary>
    public Task<IReadOnlyList<McpConnectionInfo>> GetConnectionsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<McpConnectionInfo> result = _connections.Values
            .Select(c => new McpConnectionInfo(c.ConnectionId, c.Name, c.TransportType, c.IsAlive, c.ConnectedAt, c.ToolCount))
            .ToList();
        return Task.FromResult(result);
    }

    /// <summary>
    /// Throws an InvalidOperationException for an unknown id. A TimeoutException from
    /// RunWithTimeoutAsync escapes unchanged and does not fault the connection, while caller
    /// cancellation is rethrown as is. Any other error may fault the connection if it shows the
    /// transport closed, and is then rethrown in its redacted form.
    /// </summary>
    public async Task<IReadOnlyList<McpToolInfo>> ListToolsAsync(Guid connectionId, CancellationToken ct = default)
    {
        var managed = GetConnection(connectionId);
        IList<McpClientTool> tools;
        try
        {
            // Bound the call so a wedged/unresponsive server can't hang this forever.
            tools = await RunWithTimeoutAsync(
                managed.Options.CallTimeout,
                ct,
                token => managed.Client!.ListToolsAsync(cancellationToken: token),
                "tools/list",
                managed.Name);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not TimeoutException)
        {
            MarkFaultedIfTransportClosed(managed, ex);
            var safe = managed.Credentials.SafeException(ex);
            if (ReferenceEquals(safe, ex)) throw;
            throw safe;
        }

        // A successful list is also evidence of reachability, so a connection that had faulted
        // without its transport closing is reported alive again.
        managed.ToolCount = tools.Count;
        MarkAlive(managed);

        // Each tool is sanitized before mapping. InputSchema becomes its raw JSON text, or null
        // when the element is Undefined.
        return tools.Select(t => managed.Credentials.Sanitize(t.ProtocolTool)).Select(t => new McpToolInfo(
            t.Name,
            t.Description,
            t.InputSchema.ValueKind != JsonValueKind.Undefined ? t.InputSchema.GetRawText() : null,
            ToAnnotations(t.Annotations))).ToList();
    }

    /// <summary>
    /// Maps each hint one to one; a null annotations object stays null.
    /// </summary>
    internal static McpToolAnnotationsInfo? ToAnnotations(ToolAnnotations? annotations) =>
        annotations is null
            ? null
            : new McpToolAnnotationsInfo(annotations.Title, annotations.ReadOnlyHint,
                annotations.DestructiveHint, annotations.IdempotentHint, annotations.OpenWorldHint);

    /// <summary>
    /// Unlike ListToolsAsync, a failed call becomes an error result, not an exception. Caller
    /// cancellation, an unknown connection id and a denied authorization still throw.
    /// </summary>
    public async Task<McpToolResult> InvokeToolAsync(
        Guid connectionId,
        string toolName,
        IDictionary<string, object?>? arguments = null,
        CancellationToken ct = default)
    {
        // When policy is active, an unknown connection is checked as an unclassified resource
        // before it is rejected.
        if (ExecutionResourceBoundary.IsActive && !_connections.ContainsKey(connectionId))
            await ExecutionResourceBoundary.CheckUnclassifiedAsync("mcp", connectionId.ToString(), ct);

        var managed = GetConnection(connectionId);

        // Normalize native CLR argument values through JSON so every call uses the same wire shape.
        arguments = arguments is null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(arguments));

        // The JSON round trip above turns CLR values into JsonElement values, so the integer 5
        // arrives as a JSON number element. Authorization and the call each get their own
        // dictionary instance built from those values.
        await AuthorizeMissionAsync(managed.Options, toolName, new Dictionary<string, object?>(arguments!), ct);

        try
        {
            // The lambda reads the reassigned, normalized arguments, not the dictionary the caller
            // passed in.
            CallToolResult invocation = await RunWithTimeoutAsync(
                managed.Options.CallTimeout,
                ct,
                token => managed.Client!.CallToolAsync(
                    toolName,
                    new Dictionary<string, object?>(arguments!),
                    cancellationToken: token),
                $"tools/call '{toolName}'",
                managed.Name);
            MarkAlive(managed);

            // The result is sanitized before formatting, and the formatted text is redacted
            // afterwards. A null IsError counts as success.
            invocation = managed.Credentials.Sanitize(invocation);
            var text = managed.Credentials.Redact(FormatToolResult(invocation));

            return new McpToolResult(IsError: invocation.IsError == true, text);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TimeoutException ex)
        {
            // A timeout becomes an error result and leaves the connection's liveness untouched.
            var message = managed.Credentials.Redact(ex.Message);
            _logger.LogWarning("MCP tool '{Tool}' on '{Server}' timed out: {Message}", toolName, managed.Name, message);
            return new McpToolResult(IsError: true, message);
        }
        catch (Exception ex)
        {
            MarkFaultedIfTransportClosed(managed, ex);
            var safeMessage = managed.Credentials.Redact(ex.Message);
            _logger.LogError("Error invoking MCP tool '{Tool}' on '{Server}': {Message}", toolName, managed.Name, safeMessage);
            return new McpToolResult(IsError: true, safeMessage);
        }
    }

    /// <summary>
    /// Does nothing while the boundary is inactive. The first binding that returns a non-null list
    /// wins, and later bindings are not resolved. Example: bindings returning null, then an empty
    /// list, then [x] give the empty list, which falls back to the unclassified check under
    /// options.Name.
    /// </summary>
    private async Task AuthorizeMissionAsync(
        McpConnectorOptions options,
        string? tool,
        IReadOnlyDictionary<string, object?>? arguments,
        CancellationToken ct)
    {
        if (!ExecutionResourceBoundary.IsActive) return;
        var actions = _missionBindings.Select(binding => binding.Resolve(options, tool, arguments)).FirstOrDefault(a => a is not null);
        if (actions is not { Count: > 0 })
        {
            await ExecutionResourceBoundary.CheckUnclassifiedAsync("mcp", options.Name, ct);
            return;
        }

        foreach (var action in actions)
            await ExecutionResourceBoundary.CheckAsync(action, ct);
    }

    /// <summary>
    /// The async teardown runs on a thread-pool thread, and the caller blocks until it finishes or
    /// hits DisposeTimeout.
    /// </summary>
    public void Dispose()
    {
        // A caller must not abandon live child processes/sockets by performing only synchronous
        // teardown; the bounded async teardown is authoritative.
        Task.Run(async () => await DisposeAsync().ConfigureAwait(false))
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// The lock makes disposal run once and stops later registrations; a later ConnectAsync throws
    /// ObjectDisposedException. No Disconnected or Faulted events are raised for connections closed
    /// here, because Closing is set before their clients are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        ManagedConnection[] toDispose;
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            _disposed = true;
            toDispose = _connections.Values.ToArray();
            _connections.Clear();
        }
        if (toDispose.Length == 0) return;

        // Mark this disposal deliberate before waiting. A stdio tool call that is concurrently
        // blocked on the now-killed pipes may fault its transport task immediately; it must not be
        // published as an ordinary connection loss after disposal has been requested.
        foreach (var connection in toDispose) connection.Closing = true;

        var all = Task.WhenAll(toDispose.Select(c => DisposeClientQuietlyAsync(c.Client, c.ConnectionId)));
        // When the timeout wins, the remaining disposals keep running in the background, and this
        // method returns without awaiting them.
        if (await Task.WhenAny(all, Task.Delay(DisposeTimeout)) != all)
        {
            _logger.LogWarning(
                "Timed out after {Timeout}s waiting for {Count} MCP connection(s) to dispose; abandoning the rest",
                DisposeTimeout.TotalSeconds, toDispose.Length);
        }
    }

    /// <summary>
    /// A zero or negative timeout means the operation runs unbounded on the caller's token.
    /// Otherwise a linked token also fires after the timeout; only when that timer, not the caller,
    /// caused the cancellation does it become a TimeoutException. Example: 2.5 seconds prints
    /// "2.5s" and 30 seconds prints "30s".
    /// </summary>
    internal static async Task<T> RunWithTimeoutAsync<T>(
        TimeSpan timeout, CancellationToken ct,
        Func<CancellationToken, ValueTask<T>> operation,
        string what, string serverName)
    {
        if (timeout <= TimeSpan.Zero)
            return await operation(ct);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await operation(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && timeoutCts.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"MCP {what} on '{serverName}' timed out after {timeout.TotalSeconds:0.#}s.");
        }
    }

    /// <summary>
    /// Disposal failures are swallowed and logged without the exception text, so one failing client
    /// cannot stop the rest of DisposeAsync.
    /// </summary>
    private async Task DisposeClientQuietlyAsync(McpClient? client, Guid connectionId)
    {
        if (client is null) return;
        try
        {
            await client.DisposeAsync();
        }
        catch (Exception)
        {
            _logger.LogWarning("Error disposing MCP connection {Id}", connectionId);
        }
    }

    /// <summary>
    /// Only publishes ToolsChanged; the cached ToolCount stays as it was until ListToolsAsync runs
    /// again.
    /// </summary>
    private void OnToolListChanged(ManagedConnection managed)
    {
        _logger.LogInformation(
            "MCP server '{Name}' announced a tool list change [ConnectionId={Id}]",
            managed.Name, managed.ConnectionId);
        RaiseChanged(managed, McpConnectionChangeKind.ToolsChanged);
    }

    /// <summary>
    /// TransportClosed is set first and unconditionally, so MarkAlive never reports a recovery
    /// afterwards. Faulted is raised only for a connected instance that is not being closed on
    /// purpose.
    /// </summary>
    private void OnTransportClosed(ManagedConnection managed)
    {
        managed.TransportClosed = true;
        if (managed.Closing || !managed.Connected) return;
        MarkFaulted(managed, reason: null);
    }

    private void MarkAlive(ManagedConnection managed)
    {
        // Do not publish a recovery for an instance whose transport has closed: its
        // cached client can report a final successful RPC after the terminal fault.
        if (managed.TransportClosed) return;

        // The flip from 0 to 1 happens once, so concurrent successes announce a single recovery.
        if (managed.TrySetAlive(true))
        {
            _logger.LogInformation(
                "MCP server '{Name}' is reachable again [ConnectionId={Id}]",
                managed.Name, managed.ConnectionId);
            RaiseChanged(managed, McpConnectionChangeKind.Connected);
        }
    }

    private void MarkFaulted(ManagedConnection managed, Exception? reason)
    {
        // No notification if liveness was already lost (e.g. the catch-block path races the
        // transport-closed path, or a second fault follows the first RPC failure).
        if (managed.TrySetAlive(false))
        {
            _logger.LogWarning(
                "MCP server '{Name}' is no longer reachable; reporting it disconnected [ConnectionId={Id}]: {Message}",
                managed.Name, managed.ConnectionId, managed.Credentials.Redact(reason?.Message ?? "Transport closed."));
            RaiseChanged(managed, McpConnectionChangeKind.Faulted);
        }
    }

    private void MarkFaultedIfTransportClosed(ManagedConnection managed, Exception ex)
    {
        // Tool-call failure is not evidence of process or transport death. MCP servers
        // may return errors without losing the connection, so only lower-level
        // transport-close exceptions may fault the connection.
        if (IsTransportClosed(ex, processPipeTransport: McpTransportTypes.IsStdio(managed.TransportType)))
            MarkFaulted(managed, ex);
    }

    /// <summary>
    /// Walks the InnerException chain from the outside in. Example: an HttpRequestException
    /// wrapping an IOException is not treated as closed on HTTP, but on stdio it counts as closed
    /// at the outer level already.
    /// </summary>
    internal static bool IsTransportClosed(Exception ex, bool processPipeTransport)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case ModelContextProtocol.Client.ClientTransportClosedException:
                case ObjectDisposedException:
                case EndOfStreamException:
                    return true;

                case IOException or System.Net.Sockets.SocketException or System.Net.Http.HttpRequestException
                    when processPipeTransport:
                    // stdio pipe loss is terminal. For HTTP, reset/timeout/auth/server errors can be
                    // per-call failures, so require the SDK's closed-transport exception instead.
                    return true;

                // Each inner exception of an AggregateException is checked recursively with the
                // same transport rule.
                case AggregateException aggregate when aggregate.InnerExceptions.Any(inner =>
                    IsTransportClosed(inner, processPipeTransport)):
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The handler is copied once before the null check. An exception from a subscriber is logged
    /// with a redacted message and not rethrown, so it never fails the connect, RPC or transport
    /// callback that raised the event.
    /// </summary>
    private void RaiseChanged(ManagedConnection managed, McpConnectionChangeKind kind)
    {
        var handler = ConnectionsChanged;
        if (handler is null) return;
        try
        {
            handler(this, new McpConnectionChangedEventArgs(managed.ConnectionId, managed.Name, kind));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "ConnectionsChanged handler threw for {Kind} on '{Name}': {Message}",
                kind, managed.Name, managed.Credentials.Redact(ex.Message));
        }
    }

    /// <summary>
    /// Surrounding whitespace is trimmed, and only absolute http or https URLs are accepted;
    /// anything else throws ArgumentException.
    /// </summary>
    internal static Uri ParseHttpEndpoint(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("Url is required for http transport", nameof(url));

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var endpoint)
            || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException(
                $"Url '{url}' must be an absolute http(s) URL for http transport", nameof(url));
        }

        return endpoint;
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " SSE " maps to Sse. Null or any
    /// unrecognised value maps to AutoDetect.
    /// </summary>
    internal static HttpTransportMode ResolveHttpTransportMode(string? transportType)
    {
        // streamable-http / streamablehttp → Streamable HTTP; sse → legacy SSE; otherwise auto-detect.
        var trimmed = transportType?.Trim();
        if (string.Equals(trimmed, McpTransportTypes.Sse, StringComparison.OrdinalIgnoreCase))
            return HttpTransportMode.Sse;
        if (string.Equals(trimmed, McpTransportTypes.StreamableHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "streamablehttp", StringComparison.OrdinalIgnoreCase))
        {
            return HttpTransportMode.StreamableHttp;
        }

        return HttpTransportMode.AutoDetect;
    }

    /// <summary>
    /// Returns null when there are no headers and no ApiKey. The copy ignores case, so a
    /// caller-supplied "authorization" header blocks the bearer header. Example: ApiKey " k " with
    /// no headers yields Authorization "Bearer k".
    /// </summary>
    internal static Dictionary<string, string>? BuildHttpHeaders(McpConnectorOptions options)
    {
        Dictionary<string, string>? headers = null;

        if (options.Headers is { Count: > 0 })
            headers = new Dictionary<string, string>(options.Headers, StringComparer.OrdinalIgnoreCase);

        // A convenience ApiKey becomes a bearer Authorization header, but only when the
        // caller hasn't already supplied their own Authorization (explicit headers win).
        if (!string.IsNullOrWhiteSpace(options.ApiKey))
        {
            if (headers is null || !headers.ContainsKey("Authorization"))
            {
                headers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                headers["Authorization"] = "Bearer " + options.ApiKey.Trim();
            }
        }

        return headers;
    }

    /// <summary>
    /// True only for http (not https) URLs whose host is not loopback, when an ApiKey or any header
    /// at all is set; host is then the URL's host and is empty otherwise.
    /// </summary>
    internal static bool SendsCredentialsOverPlaintext(McpConnectorOptions options, out string host)
    {
        host = string.Empty;
        if (!McpTransportTypes.IsHttp(options.TransportType)) return false;
        if (string.IsNullOrWhiteSpace(options.Url)
            || !Uri.TryCreate(options.Url.Trim(), UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttp
            || endpoint.IsLoopback)
        {
            return false;
        }

        var hasCredential = !string.IsNullOrWhiteSpace(options.ApiKey)
            || (options.Headers?.Count ?? 0) > 0;
        if (!hasCredential) return false;

        host = endpoint.Host;
        return true;
    }

    /// <summary>
    /// A stable signature of everything that distinguishes one connection configuration from
    /// another. Prefixed fields make the encoding unambiguous (no NUL needed); null and empty
    /// string are kept distinct.
    /// </summary>
    internal static string BuildConnectKey(McpConnectorOptions options)
    {
        // Null encodes as "N" and a value as "V" followed by the value, so a null name gives
        // "name=N" and an empty one "name=V". Only the transport type is trimmed and lower-cased;
        // every other field must match exactly to share an attempt.
        var sb = new StringBuilder();
        static void Add(StringBuilder sb, string label, string? value)
            => sb.Append(label).Append('=').Append(value is null ? "N" : "V" + value).Append('\n');

        Add(sb, "name", options.Name);
        Add(sb, "transport", options.TransportType?.Trim().ToLowerInvariant());
        Add(sb, "timeout", options.CallTimeout.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Add(sb, "command", options.Command);
        Add(sb, "args", options.Arguments is null ? null : string.Join('\u001F', options.Arguments));
        Add(sb, "cwd", options.WorkingDirectory);
        Add(sb, "env", SerializeMap(options.EnvironmentVariables));
        Add(sb, "url", options.Url);
        Add(sb, "apiKey", options.ApiKey);
        Add(sb, "headers", SerializeMap(options.Headers));

        // The dictionary key is a 64-character lowercase hex digest, not the ApiKey or header text
        // itself.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Deterministic serialization of a string map: null when the map is null, entries sorted
    /// by key and joined with control-character separators.
    /// </summary>
    internal static string? SerializeMap(Dictionary<string, string>? map)
    {
        // Ordinal key ordering makes the result independent of insertion order. Example: {b:2,
        // a:1} gives "a", a record separator, "1", a unit separator, "b", a record separator, "2".
        if (map is null) return null;
        return string.Join('\u001F', map
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "\u001E" + kv.Value));
    }

    /// <summary>
    /// Content blocks are formatted without sanitizing. If they yield only whitespace and
    /// structured content is present and not null, its raw JSON is used instead, and the chosen
    /// text is sanitized exactly once.
    /// </summary>
    internal static string FormatToolResult(CallToolResult result)
    {
        var text = FormatToolContent(result.Content ?? [], sanitize: false);
        if (string.IsNullOrWhiteSpace(text) && result.StructuredContent is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } structured)
            text = structured.GetRawText();

        return McpTextSanitizer.SanitizeResult(text);
    }

    internal static string FormatToolContent(IEnumerable<ContentBlock> content)
        => FormatToolContent(content, sanitize: true);

    /// <summary>
    /// Binary payloads are summarized by MIME type and base64 length, never included. Blank parts
    /// are dropped before joining with newlines. Example: text "hi" plus an 8-character PNG image
    /// gives "hi" on one line and "[image content: mimeType=image/png, base64Length=8]" on the
    /// next.
    /// </summary>
    private static string FormatToolContent(IEnumerable<ContentBlock> content, bool sanitize)
    {
        var parts = new List<string>();
        foreach (var block in content)
        {
            switch (block)
            {
                case TextContentBlock text:
                    if (!string.IsNullOrEmpty(text.Text)) parts.Add(text.Text);
                    break;
                case ImageContentBlock image:
                    parts.Add($"[image content: mimeType={image.MimeType ?? "unknown"}, base64Length={image.Data.Length}]");
                    break;
                case AudioContentBlock audio:
                    parts.Add($"[audio content: mimeType={audio.MimeType ?? "unknown"}, base64Length={audio.Data.Length}]");
                    break;
                case ResourceLinkBlock link:
                    parts.Add($"[resource link: name={link.Name ?? "(unnamed)"}, uri={link.Uri}, mimeType={link.MimeType ?? "unknown"}, size={link.Size?.ToString() ?? "unknown"}]");
                    break;
                case EmbeddedResourceBlock embedded:
                    switch (embedded.Resource)
                    {
                        case TextResourceContents text:
                            parts.Add($"[resource uri={text.Uri}]\n{text.Text ?? string.Empty}");
                            break;
                        case BlobResourceContents blob:
                            parts.Add($"[embedded resource: uri={blob.Uri}, mimeType={blob.MimeType ?? "unknown"}, base64Length={blob.Blob.Length}]");
                            break;
                        default:
                            parts.Add($"[embedded resource: type={embedded.Resource?.GetType().Name ?? "unknown"}]");
                            break;
                    }
                    break;
                default:
                    parts.Add($"[{block.Type ?? block.GetType().Name} content]");
                    break;
            }
        }

        var joined = string.Join("\n", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        return sanitize ? McpTextSanitizer.SanitizeResult(joined) : joined;
    }

    /// <summary>
    /// Throws for ids that were never registered or were removed by DisconnectAsync or
    /// DisposeAsync; faulted connections are still returned.
    /// </summary>
    private ManagedConnection GetConnection(Guid connectionId)
    {
        if (!_connections.TryGetValue(connectionId, out var managed))
            throw new InvalidOperationException($"No MCP connection found with ID {connectionId}");
        return managed;
    }
}
