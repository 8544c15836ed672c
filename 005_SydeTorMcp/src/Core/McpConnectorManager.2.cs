/*
 * Opens MCP client sessions over stdio or HTTP through the ModelContextProtocol SDK, stores each
 * one in a concurrent map under a new Guid, and sends tool listings and tool calls to the session
 * that Guid names. For stdio, the child's PATH is widened with common install directories and the
 * command is resolved against it before the process starts. For HTTP, the URL, transport mode and
 * headers are validated and built from the options. A connection enters the map only after its
 * first tool listing succeeds. Tool call results are flattened to one string, and failures during
 * a call come back as error results.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using SydeTor.Abstractions.Processes;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.Models;

namespace SydeTor.Mcp.Core;

/// <summary>
/// Manages connections to MCP servers, wrapping the ModelContextProtocol C# SDK.
/// Supports both stdio and HTTP/SSE transports.
/// </summary>
public class McpConnectorManager : IMcpConnectorManager
{
    /// <summary>
    /// Sessions keyed by the Guid that ConnectAsync returns. DisconnectAsync removes an entry
    /// before disposing its client. Dispose disposes every client and then clears the map.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ManagedConnection> _connections = new();
    private readonly ILogger<McpConnectorManager> _logger;
    /// <summary>
    /// Set once by Dispose. ConnectAsync reads it before it starts and again after it publishes a
    /// new entry.
    /// </summary>
    private bool _disposed;

    // Additional directories to add to the child process PATH so that npx, node,
    // gemini, etc. can be found when the app is launched from a GUI
    // context that inherits a stripped-down environment (e.g. /usr/bin:/bin only).
    private static readonly string[] AdditionalPathDirs = BuildAdditionalPathDirs();

    public McpConnectorManager(ILogger<McpConnectorManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Computed once when the type is initialized, with home taken from the user profile folder.
    /// Order matters: on non-macOS systems ResolveCommand takes the first directory that holds the
    /// command, and these directories come after the process PATH entries.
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
    /// Resolves a command name to a full path by searching the augmented PATH directories.
    /// On macOS, the command is resolved to an architecture-compatible executable and
    /// an error is raised when no such executable exists.
    /// </summary>
    internal static string ResolveCommand(string command, string? workingDirectory = null, string? searchPath = null)
    {
        // A null, empty or whitespace command is returned unchanged without any lookup.
        if (string.IsNullOrWhiteSpace(command))
            return command;

        // On Windows no lookup happens here and the name is used as given.
        if (OperatingSystem.IsWindows())
            return command;

        // On macOS, apply Apple Silicon architecture compatibility resolution before
        // any PATH search, for both bare command names and explicit paths.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            // searchPath is read only on this branch. When given, it replaces the process PATH
            // plus the extra directories. ConnectAsync passes the PATH it built for the child, so
            // the lookup sees the same directories the child gets.
            var archPath = searchPath ?? string.Join(Path.PathSeparator, EnumerateSearchDirs());
            var resolved = AppleSiliconExecutable.ResolveCompatiblePath(command, workingDirectory, archPath);
            // If the resolved path doesn't exist as a file, report it.
            if (!File.Exists(resolved))
                throw new FileNotFoundException($"Apple Silicon MCP executable could not be resolved: {command}", command);

            return resolved;
        }

        // If already absolute or relative path, return as-is
        if (command.Contains('/') || command.Contains(Path.DirectorySeparatorChar))
            return command;

        // Walks the process PATH entries first, then the extra directories, and returns the first
        // one that holds a file of that name. For example, with PATH '/usr/bin:/bin' and no npx in
        // either, '/opt/homebrew/bin/npx' is tried next. Only existence is checked, not whether
        // the file can be executed.
        foreach (var dir in EnumerateSearchDirs())
        {
            // Empty segments, such as the one in '/usr/bin::/bin', are skipped so they are never
            // combined into a bare relative name.
            if (string.IsNullOrWhiteSpace(dir))
                continue;
            var candidate = Path.Combine(dir, command);
            if (File.Exists(candidate))
                return candidate;
        }

        // Not found in any directory — let Process.Start throw a helpful error
        return command;
    }

    /// <summary>
    /// Lazily yields the raw PATH segments, empty ones included, followed by AdditionalPathDirs.
    /// Duplicates are kept, and nothing is checked for existence.
    /// </summary>
    private static IEnumerable<string> EnumerateSearchDirs()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(path))
        {
            foreach (var d in path.Split(Path.PathSeparator))
                yield return d;
        }

        foreach (var d in AdditionalPathDirs)
            yield return d;
    }

    /// <summary>
    /// Builds the environment dictionary for a child process.
    /// Starts with the current PATH, appends the missing augmented PATH directories,
    /// and overlays any user-supplied variables on top.
    /// </summary>
    private static Dictionary<string, string> BuildEnvironment(Dictionary<string, string>? userEnv)
    {
        // Empty segments are dropped here, unlike in EnumerateSearchDirs, so the rebuilt PATH has
        // no '::' gaps.
        var existing = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .ToList();

        // Append missing directories that exist on this machine
        foreach (var dir in AdditionalPathDirs)
        {
            // Only directories that exist on disk are appended, and the duplicate test is an
            // exact, case-sensitive string match. Example: PATH '/usr/bin:/bin' with only
            // /opt/homebrew/bin present becomes '/usr/bin:/bin:/opt/homebrew/bin'.
            if (Directory.Exists(dir) && !existing.Contains(dir))
                existing.Add(dir);
        }

        // Holds PATH plus the caller's variables only. Keys compare ordinally, so a user key
        // 'Path' sits beside 'PATH' instead of replacing it.
        var envDict = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["PATH"] = string.Join(Path.PathSeparator, existing),
        };

        // Overlay caller-specified overrides
        if (userEnv != null)
        {
            // A user entry keyed exactly 'PATH' replaces the computed PATH.
            foreach (var (key, value) in userEnv)
                envDict[key] = value;
        }

        return envDict;
    }

    /// <inheritdoc />
    public async Task<Guid> ConnectAsync(McpConnectorOptions options, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var connectionId = Guid.NewGuid();
        // The trimmed value picks the branch. A value that neither helper accepts ends in the
        // NotSupportedException below.
        var transportType = options.TransportType?.Trim();
        McpClient client;
        string transportLabel;

        if (McpTransportTypes.IsStdio(transportType))
        {
            if (string.IsNullOrWhiteSpace(options.Command))
                throw new ArgumentException("Command is required for stdio transport", nameof(options));

            // A blank working directory becomes the user's home folder. The chosen value is both
            // passed to ResolveCommand and set as the child's working directory.
            var workingDir = string.IsNullOrWhiteSpace(options.WorkingDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : options.WorkingDirectory;

            var env = BuildEnvironment(options.EnvironmentVariables);
            // Resolution uses the child's augmented PATH, so a command found only in an extra
            // directory still resolves. On macOS this can throw FileNotFoundException before any
            // process is started.
            var resolvedCommand = ResolveCommand(options.Command, workingDir, env["PATH"]);

            // The cast works only when the supplied arguments object implements IList<string>, as
            // arrays and lists do. Null becomes an empty array.
            var stdioTransport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = options.Name,
                Command = resolvedCommand,
                Arguments = (IList<string>)(options.Arguments ?? Array.Empty<string>()),
                WorkingDirectory = workingDir,
                EnvironmentVariables = env,
            });

            transportLabel = "stdio";
            // If client creation throws, nothing has been stored yet, so the exception just
            // propagates.
            client = await McpClient.CreateAsync(stdioTransport, cancellationToken: ct);
        }
        else if (McpTransportTypes.IsHttp(transportType))
        {
            // URL validation and header building run before the client is created, so a bad Url
            // throws ArgumentException here.
            var endpoint = ParseHttpEndpoint(options.Url);
            var transportMode = ResolveHttpTransportMode(transportType);
            var headers = BuildHttpHeaders(options);

            var httpTransport = new HttpClientTransport(new HttpClientTransportOptions
            {
                Name = options.Name,
                Endpoint = endpoint,
                TransportMode = transportMode,
                AdditionalHeaders = headers,
            });

            // The stored label is the trimmed, lowercased type: ' SSE ' is stored as 'sse'.
            transportLabel = transportType!.ToLowerInvariant();
            client = await McpClient.CreateAsync(httpTransport, cancellationToken: ct);
        }
        else
        {
            throw new NotSupportedException(
                $"Transport type '{options.TransportType ?? "(missing)"}' is not supported. " +
                "Use one of 'stdio', 'http', 'sse', 'streamable-http'.");
        }

        // If listing tools fails, the client is disposed, the exception propagates and the client
        // is never added to the map.
        IList<McpClientTool> tools;
        try
        {
            tools = await client.ListToolsAsync(cancellationToken: ct);
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
        // ToolCount is the count from this first listing and is never updated. ListToolsAsync asks
        // the server again on each call.
        var managedConnection = new ManagedConnection(connectionId, options.Name, transportLabel, client, DateTime.UtcNow, tools.Count);
        _connections[connectionId] = managedConnection;
        // Covers Dispose running while this method awaited. Only a caller whose TryRemove succeeds
        // disposes the client here and reports the manager as disposed.
        if (_disposed && _connections.TryRemove(connectionId, out _))
        {
            await client.DisposeAsync();
            throw new ObjectDisposedException(nameof(McpConnectorManager));
        }

        // The log prints TransportType as the caller supplied it, not the normalized label.
        _logger.LogInformation(
            "Connected to MCP server '{Name}' ({Transport}) — {ToolCount} tools available [ConnectionId={Id}]",
            options.Name, options.TransportType, tools.Count, connectionId);

        return connectionId;
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(Guid connectionId, CancellationToken ct = default)
    {
        // An unknown or already removed id does nothing, and only one concurrent caller receives
        // the entry to dispose. The token is not used.
        if (_connections.TryRemove(connectionId, out var connection))
        {
            _logger.LogInformation("Disconnecting from MCP server '{Name}' [ConnectionId={Id}]", connection.Name, connectionId);
            await connection.Client.DisposeAsync();
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<McpConnectionInfo>> GetConnectionsAsync(CancellationToken ct = default)
    {
        // Every entry reports IsConnected true, because the map holds only sessions that were set
        // up and not yet removed. The list is a copy taken at this moment.
        var result = _connections.Values.Select(c => new McpConnectionInfo(
            ConnectionId: c.ConnectionId,
            Name: c.Name,
            TransportType: c.TransportType,
            IsConnected: true,
            ConnectedAt: c.ConnectedAt,
            ToolCount: c.ToolCount
        )).ToList();

        return Task.FromResult<IReadOnlyList<McpConnectionInfo>>(result);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<McpToolInfo>> ListToolsAsync(Guid connectionId, CancellationToken ct = default)
    {
        // An unknown id throws InvalidOperationException. Unlike InvokeToolAsync, a failure from
        // the server also propagates.
        var connection = GetConnection(connectionId);
        var tools = await connection.Client.ListToolsAsync(cancellationToken: ct);

        // InputSchema is the schema's raw JSON text, or null when JsonSchema is an undefined
        // default element.
        return tools.Select(t => new McpToolInfo(
            Name: t.Name,
            Description: t.Description,
            InputSchema: t.JsonSchema.ValueKind != System.Text.Json.JsonValueKind.Undefined
                ? t.JsonSchema.GetRawText()
                : null
        )).ToList();
    }

    /// <inheritdoc />
    public async Task<McpToolResult> InvokeToolAsync(
        Guid connectionId,
        string toolName,
        IDictionary<string, object>? arguments = null,
        CancellationToken ct = default)
    {
        // This runs outside the try, so an unknown id still throws instead of becoming an error
        // result.
        var connection = GetConnection(connectionId);

        try
        {
            // Arguments are copied into a new Dictionary<string, object?>. Null is passed on as
            // null.
            var result = await connection.Client.CallToolAsync(
                toolName,
                arguments is null ? null : new Dictionary<string, object?>(arguments),
                cancellationToken: ct);

            var content = FormatToolContent(result.Content);

            // IsError is nullable, and only an explicit true marks the result as an error. Null
            // counts as success.
            return new McpToolResult(
                IsError: result.IsError == true,
                Content: content);
        }
        catch (Exception ex)
        {
            // Any exception, OperationCanceledException from ct included, is logged and returned
            // as an error result whose Content is the exception message.
            _logger.LogError(ex, "Error invoking MCP tool '{Tool}' on '{Server}'", toolName, connection.Name);
            return new McpToolResult(IsError: true, Content: ex.Message);
        }
    }

    /// <summary>
    /// Validates an HTTP MCP endpoint URL and normalizes it to an absolute http(s) URI.
    /// </summary>
    internal static Uri ParseHttpEndpoint(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("Url is required for http transport", nameof(url));

        // The trimmed text must parse as absolute. A relative path, or a scheme other than http or
        // https (for example ftp or file), raises ArgumentException quoting the original input.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException($"Url '{url}' must be an absolute http(s) URL for http transport", nameof(url));
        }

        return uri;
    }

    /// <summary>
    /// Maps the core transport type (<c>http</c>, <c>sse</c>, <c>streamable-http</c>) to the
    /// MCP SDK <see cref="HttpTransportMode"/>. Unknown or missing values fall back to
    /// <see cref="HttpTransportMode.AutoDetect"/>.
    /// </summary>
    internal static HttpTransportMode ResolveHttpTransportMode(string? transportType)
    {
        // Examples: ' SSE ' gives Sse, 'StreamableHttp' and 'streamable-http' both give
        // StreamableHttp, and 'http', null or anything else gives AutoDetect.
        var normalized = transportType?.Trim();

        if (string.Equals(normalized, "sse", StringComparison.OrdinalIgnoreCase))
            return HttpTransportMode.Sse;

        if (string.Equals(normalized, "streamable-http", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "streamablehttp", StringComparison.OrdinalIgnoreCase))
        {
            return HttpTransportMode.StreamableHttp;
        }

        return HttpTransportMode.AutoDetect;
    }

    /// <summary>
    /// Merges <see cref="McpConnectorOptions.Headers"/> with a Bearer token built from
    /// <see cref="McpConnectorOptions.ApiKey"/>. An explicit <c>Authorization</c> header wins
    /// if present alongside an API key.
    /// </summary>
    internal static Dictionary<string, string>? BuildHttpHeaders(McpConnectorOptions options)
    {
        Dictionary<string, string>? headers = null;

        // Headers are copied case-insensitively, so 'authorization' is matched by the check below.
        // Source keys that differ only by case make this copy throw ArgumentException. Null or
        // empty Headers leave the result null.
        if (options.Headers is { Count: > 0 })
            headers = new Dictionary<string, string>(options.Headers, StringComparer.OrdinalIgnoreCase);

        // With no API key, the result is the copied headers, or null when there were none.
        if (string.IsNullOrWhiteSpace(options.ApiKey))
            return headers;

        // Example: no Headers and ApiKey ' xyz ' gives Authorization 'Bearer xyz'. A supplied
        // 'authorization' header keeps its value, and the key is ignored.
        if (headers is null || !headers.ContainsKey("Authorization"))
        {
            headers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers["Authorization"] = "Bearer " + options.ApiKey.Trim();
        }

        return headers;
    }

    private ManagedConnection GetConnection(Guid connectionId)
    {
        if (!_connections.TryGetValue(connectionId, out var connection))
            throw new InvalidOperationException($"No MCP connection found with ID {connectionId}");
        return connection;
    }

    /// <summary>
    /// Turns each block into at most one text part. Text is kept as is, binary kinds become a
    /// bracketed summary with MIME type and data length instead of the data, and unknown kinds
    /// become a '[type content]' marker. Example: text 'ok', an empty text block and a PNG image
    /// with data length 8 produce 'ok\n[image content: mimeType=image/png, base64Length=8]'.
    /// </summary>
    internal static string FormatToolContent(IEnumerable<ContentBlock> content)
    {
        var parts = new List<string>();
        foreach (var c in content)
        {
            switch (c)
            {
                case TextContentBlock t when !String.IsNullOrEmpty(t.Text):
                    parts.Add(t.Text);
                    break;
                // Empty text blocks reach this case and are dropped. Whitespace-only text passes
                // the case above and is removed by the final filter.
                case TextContentBlock:
                    break;
                case ImageContentBlock img:
                    parts.Add($"[image content: mimeType={img.MimeType ?? "unknown"}, base64Length={img.Data?.Length ?? 0}]");
                    break;
                case AudioContentBlock audio:
                    parts.Add($"[audio content: mimeType={audio.MimeType ?? "unknown"}, base64Length={audio.Data?.Length ?? 0}]");
                    break;
                case ResourceLinkBlock link:
                    parts.Add($"[resource link: name={link.Name ?? "(unnamed)"}, uri={link.Uri}, mimeType={link.MimeType ?? "unknown"}, size={link.Size?.ToString() ?? "unknown"}]");
                    break;
                case EmbeddedResourceBlock resource:
                    switch (resource.Resource)
                    {
                        // An embedded text resource adds its text directly. Null text becomes
                        // empty and is filtered out at the end.
                        case TextResourceContents text:
                            parts.Add(text.Text ?? String.Empty);
                            break;
                        case BlobResourceContents blob:
                            parts.Add($"[embedded resource: uri={blob.Uri}, mimeType={blob.MimeType ?? "unknown"}, base64Length={blob.Blob?.Length ?? 0}]");
                            break;
                        default:
                            parts.Add($"[embedded resource: type={resource.Resource?.GetType().Name ?? "unknown"}]");
                            break;
                    }
                    break;
                default:
                    // Unknown/future content kind: preserve a human-readable breadcrumb instead of silently dropping it.
                    parts.Add($"[{c.Type ?? c.GetType().Name} content]");
                    break;
            }
        }

        // Blank parts are removed before joining with '\n', so an empty content list, or one
        // holding only empty parts, gives an empty string.
        return string.Join("\n", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call does work. The flag is set before the sweep so that a racing
        // ConnectAsync can see it.
        if (_disposed) return;
        _disposed = true;

        foreach (var (id, connection) in _connections)
        {
            try
            {
                // Blocks on each DisposeAsync. A failure is logged and the loop goes on, so the
                // remaining sessions are still disposed.
                connection.Client.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing MCP connection {Id}", id);
            }
        }

        // After this, DisconnectAsync does nothing, and ListToolsAsync or InvokeToolAsync throw
        // InvalidOperationException for any earlier id.
        _connections.Clear();
    }

    /// <summary>
    /// One session: the client it owns plus the metadata GetConnectionsAsync reports. TransportType
    /// holds the normalized label.
    /// </summary>
    private sealed record ManagedConnection(
        Guid ConnectionId,
        string Name,
        string TransportType,
        McpClient Client,
        DateTime ConnectedAt,
        int ToolCount);
}
