/*
 * The Ollama servers one driver spreads its work over. A provider definition names one server
 * (its provider name, endpoint and pull/default-model settings); a provider set holds the
 * definitions of one backend, and the holder lets the set be swapped when the host's local
 * runtime changes. AssetBackedLlmProviders builds the set of servers on this machine. Each server
 * becomes an OllamaNodeState that counts its failures and hands out request slots through
 * OllamaNodeLease; OllamaArtifactDispatchLease carries the model digest a request was admitted
 * under.
 */
using System.Text.RegularExpressions;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

/// <summary>One model server the router may call.</summary>
public interface ILlmProviderDefinition
{
    /// <summary>"Ollama" for the server on this machine; "Ollama@host" style names for others.</summary>
    string ProviderName { get; }

    /// <summary>Base address without a trailing slash, for example http://127.0.0.1:11434.</summary>
    string Endpoint { get; }

    /// <summary>The model a call uses when it names none; null lets the driver pick an installed one.</summary>
    string? DefaultModel { get; }

    /// <summary>Pull a chat model the server reports missing, once per call.</summary>
    bool AutoPullMissingModels { get; }

    /// <summary>Pull the pinned embedding model when it is missing.</summary>
    bool AutoPullEmbeddingModel { get; }
}

public sealed record OllamaServerDefinition(
    string ProviderName,
    string Endpoint,
    string? DefaultModel = null,
    bool AutoPullMissingModels = false,
    bool AutoPullEmbeddingModel = true) : ILlmProviderDefinition;

/// <summary>How many requests the driver sends to one server at once.</summary>
public sealed class ConcurrencyOptions
{
    public int MaxConcurrentRequestsPerNode { get; set; } = 1;
}

/// <summary>Per-provider scheduling the host may configure; null values keep ConcurrencyOptions.</summary>
public sealed class LlmProviderSchedulingOptions
{
    public int? MaxConcurrentRequests { get; set; }
}

/// <summary>The servers of one backend ("Ollama").</summary>
public sealed record OllamaProviderSet(IReadOnlyList<ILlmProviderDefinition> Providers, string BackendType);

/// <summary>Holds the current server set; Replace swaps it in one step and tells the driver.</summary>
public sealed class OllamaProviderSetHolder
{
    private OllamaProviderSet _set = new([], OllamaProviderFamily.LocalDaemonName);

    public OllamaProviderSet ProviderSet => Volatile.Read(ref _set);

    public event Action<OllamaProviderSet>? Replaced;

    public void Replace(OllamaProviderSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        Volatile.Write(ref _set, set);
        Replaced?.Invoke(set);
    }
}

public static class AssetBackedLlmProviders
{
    private const string DefaultLocalEndpoint = "http://127.0.0.1:11434";

    /// <summary>
    /// The servers of the backend on this machine: for Ollama the one at the address the runtime
    /// itself is told to use (OLLAMA_HOST, as the ollama command reads it), else its standard
    /// local port. Other backends have no local server here.
    /// </summary>
    public static OllamaProviderSet ForLocalServers(string backendType)
    {
        if (!OllamaProviderFamily.IsLocalDaemon(backendType))
            return new OllamaProviderSet([], backendType);
        return new OllamaProviderSet(
            [new OllamaServerDefinition(OllamaProviderFamily.LocalDaemonName, LocalEndpoint(Environment.GetEnvironmentVariable("OLLAMA_HOST")))],
            OllamaProviderFamily.LocalDaemonName);
    }

    /// <summary>
    /// "host", "host:port" or a URL. A bind-all host (0.0.0.0 or [::]) means this machine, and a
    /// missing port is Ollama's 11434.
    /// </summary>
    internal static string LocalEndpoint(string? ollamaHost)
    {
        var value = ollamaHost?.Trim();
        if (string.IsNullOrEmpty(value)) return DefaultLocalEndpoint;
        if (!value.Contains("://", StringComparison.Ordinal)) value = "http://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return DefaultLocalEndpoint;
        var host = uri.Host is "0.0.0.0" or "[::]" or "::" ? "127.0.0.1" : uri.Host;
        var port = uri.IsDefaultPort && !Regex.IsMatch(value, @":\d+(/|$)") ? 11434 : uri.Port;
        return new UriBuilder(uri.Scheme, host, port, uri.AbsolutePath.TrimEnd('/')).Uri.ToString().TrimEnd('/');
    }
}

/// <summary>One server: its address, its recent failures and its request slots.</summary>
public sealed class OllamaNodeState
{
    /// <summary>A node that failed this many times in a row is tried after the healthy ones.</summary>
    private const int FailuresBeforeCooldown = 3;
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private int _consecutiveFailures;
    private DateTime _lastFailureUtc;

    public OllamaNodeState(string name, string endpoint, int maxConcurrentRequests)
    {
        Name = name;
        Endpoint = endpoint.TrimEnd('/');
        Slots = new SemaphoreSlim(Math.Max(1, maxConcurrentRequests));
    }

    public string Name { get; }
    public string Endpoint { get; }
    public string? LastError { get; private set; }
    internal SemaphoreSlim Slots { get; }

    public bool IsCoolingDown
    {
        get
        {
            lock (_gate)
                return _consecutiveFailures >= FailuresBeforeCooldown && DateTime.UtcNow - _lastFailureUtc < Cooldown;
        }
    }

    public void MarkSuccess()
    {
        lock (_gate)
        {
            _consecutiveFailures = 0;
            LastError = null;
        }
    }

    public void MarkFailure(string error)
    {
        lock (_gate)
        {
            _consecutiveFailures++;
            _lastFailureUtc = DateTime.UtcNow;
            LastError = error;
        }
    }
}

/// <summary>A held request slot on one node; disposing it gives the slot back once.</summary>
public sealed class OllamaNodeLease(OllamaNodeState node) : IDisposable
{
    private int _released;

    public OllamaNodeState Node { get; } = node;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0) Node.Slots.Release();
    }
}

/// <summary>
/// The artifact digest a request to one node was admitted under. The HTTP client of such a
/// request is the verified local one, and the installed artifact is compared with this digest
/// again before a follow-up request. Attach records the response the admission was spent on.
/// </summary>
public sealed class OllamaArtifactDispatchLease(string endpoint, string model, string requiredDigest) : IDisposable
{
    public string Endpoint { get; } = endpoint;
    public string Model { get; } = model;
    public string? RequiredDigest { get; } = requiredDigest;
    public HttpResponseMessage? Response { get; private set; }

    public void Attach(HttpResponseMessage response) => Response = response;

    public void Dispose() => Response = null;
}
