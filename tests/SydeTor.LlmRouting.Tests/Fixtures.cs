/*
 * Shared test doubles for the routing tests. A module initializer moves OLLAMA_HOST away from any
 * local server, and FakeChatServer is an in-process OpenAI-compatible HTTP server. Fixed
 * implementations cover keys, usage, capabilities and cost. RoutingHost builds the routing
 * services the way the app does, around a temporary settings file. Tests build a RoutingHost,
 * optionally add a source aimed at a FakeChatServer or pin a route, then call Router and inspect
 * the server's Requests and the host's Usage records.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.Tests;

/// <summary>Each test picks the Ollama server it reaches; one running on this machine (the model stand-in) is never it.</summary>
internal static class NoAmbientOllama
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test. A host built outside
    /// FakeOllamaServer.CreateHost therefore points its local Ollama at this fixed loopback
    /// address.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:9");
}

/// <summary>An OpenAI-compatible endpoint on 127.0.0.1 that answers each model as the test says.</summary>
internal sealed class FakeChatServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<JsonObject, (int Status, string Body)> _answer;
    public ConcurrentQueue<(string Path, string? Authorization, JsonObject Body)> Requests { get; } = new();

    public FakeChatServer(Func<JsonObject, (int Status, string Body)> answer)
    {
        _answer = answer;
        // Binding a TcpListener to port 0 lets the OS pick a free port, which is read and released
        // so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The request loop runs in the background for the server's whole life; Dispose closes the
        // listener, which ends the loop.
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/v1";

    /// <summary>
    /// A non-streamed chat completion body reporting 11 prompt and 7 completion tokens.
    /// </summary>
    public static string Completion(string content, string model = "m") => new JsonObject
    {
        ["id"] = "chatcmpl-1",
        ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["finish_reason"] = "stop",
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content }
        }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = 11, ["completion_tokens"] = 7 }
    }.ToJsonString();

    public static string Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();

    private async Task LoopAsync()
    {
        // Requests are served one at a time: each is read, recorded, answered and closed before
        // the next is accepted.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that is how the loop stops.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            // A body that parses to anything other than a JSON object is recorded as an empty
            // object.
            var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
            // Recorded before answering, so a test sees the request even when the answer is an
            // error.
            Requests.Enqueue((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body));
            var (status, text) = _answer(body);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal sealed class FixedKeyProvider : ILlmApiKeyProvider
{
    /// <summary>
    /// Every provider gets the same key, so sources that require one work without any saved
    /// settings.
    /// </summary>
    public Task<string?> GetApiKeyAsync(string providerName) => Task.FromResult<string?>("test-key");
    public Task<bool> HasApiKeyAsync(string providerName) => Task.FromResult(true);
}

internal sealed class RecordingUsageTracker : ILlmUsageTracker
{
    public ConcurrentQueue<LlmUsageRecord> Records { get; } = new();
    public Task TrackUsageAsync(LlmUsageRecord record) { Records.Enqueue(record); return Task.CompletedTask; }
    /// <summary>
    /// The function filter and the limit are ignored; every record is returned.
    /// </summary>
    public Task<List<LlmUsageRecord>> GetRecentUsageAsync(string? functionType = null, int limit = 100) => Task.FromResult(Records.ToList());
    /// <summary>
    /// Sums cost, count and tokens over all records, whatever function or dates are asked for.
    /// </summary>
    public Task<LlmCostSummary> GetCostSummaryAsync(string? functionType = null, DateTime? startDate = null, DateTime? endDate = null)
        => Task.FromResult(new LlmCostSummary(Records.Sum(r => r.EstimatedCost), Records.Count, Records.Sum(r => r.InputTokens), Records.Sum(r => r.OutputTokens)));
    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(TimeSpan period, string groupBy = "function") => Task.FromResult(new List<LlmCostBreakdown>());
    public Task<List<LlmCostBreakdown>> GetCostBreakdownAsync(DateTime startDate, DateTime endDate, string groupBy = "function") => Task.FromResult(new List<LlmCostBreakdown>());
}

internal sealed class NoCapabilities : ILlmCapabilitiesService
{
    /// <summary>
    /// Under this service no model is vision-capable.
    /// </summary>
    public bool SupportsVision(string provider, string model) => false;
    public IEnumerable<string> GetVisionCapableModels(string provider) => [];
    public IEnumerable<string> GetVisionCapableProviders() => [];
    public Task RefreshCapabilitiesAsync() => Task.CompletedTask;
    public LlmModelCapability GetModelCapability(string provider, string model) => new(provider, model, false);
}

/// <summary>Prices every call at one cent per thousand tokens.</summary>
internal sealed class FlatCost : ILlmCostService
{
    public Task<Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)>> GetCostsAsync() => Task.FromResult(new Dictionary<string, (decimal, decimal)>());
    public Task<Dictionary<string, (decimal InputCostPer1M, decimal OutputCostPer1M)>> RefreshAllCostsAsync() => GetCostsAsync();
    public (decimal InputCostPer1M, decimal OutputCostPer1M) GetModelCost(string modelKey) => (10m, 10m);
    /// <summary>
    /// For Completion's 11 + 7 tokens this gives 18 / 1000 × 0.01 = 0.00018. The 10 per million
    /// from GetModelCost is the same rate.
    /// </summary>
    public decimal CalculateCost(string modelKey, int inputTokens, int outputTokens) => (inputTokens + outputTokens) / 1000m * 0.01m;
    /// <summary>
    /// Fresh, cache-read and cache-creation tokens are all priced as plain input.
    /// </summary>
    public decimal CalculateCost(string modelKey, int freshInputTokens, int cacheReadTokens, int cacheCreationTokens, int outputTokens) => CalculateCost(modelKey, freshInputTokens + cacheReadTokens + cacheCreationTokens, outputTokens);
    public decimal CalculateEmbeddingCost(string modelKey, int tokens) => 0m;
    public Task ReloadCostsAsync() => Task.CompletedTask;
}

/// <summary>The routing part registered the way the app registers it, with a settings file in a temp folder.</summary>
internal sealed class RoutingHost : IDisposable
{
    /// <summary>
    /// A new GUID folder per host keeps each host's settings file separate.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "sydetor-routing-" + Guid.NewGuid().ToString("N"));

    public RoutingHost(Action<IServiceCollection>? register = null)
    {
        Directory.CreateDirectory(_directory);
        var services = new ServiceCollection();
        // The caller's registrations go in ahead of AddSydeTorLlmRouting, for example the CLI
        // paths set by ClaudeCodexCliTests.
        register?.Invoke(services);
        services.AddSydeTorLlmRouting(o =>
        {
            // Preferences live in a JSON file in this host's folder, so pins saved through
            // Settings reach only this host's router.
            o.UseSettingsProvider(_ => new JsonFileLlmSettingsProvider(Path.Combine(_directory, "llm-settings.json")), ServiceLifetime.Singleton);
            // The factory hands back the Usage property, so tests read the same recorder the
            // router writes to.
            o.UseUsageTracker(_ => Usage, ServiceLifetime.Singleton);
            o.UseApiKeyProvider<FixedKeyProvider>();
            o.UseCapabilitiesService<NoCapabilities>(ServiceLifetime.Singleton);
            o.UseCostService<FlatCost>(ServiceLifetime.Singleton);
            o.CloudProviders = LlmCloudProviders.Default;
            o.Ollama = OllamaRegistration.Local;
            o.IncludeLMStudio = true;
            o.IncludeSubscriptionCliProviders = true;
            o.IncludeDynamicRoutingAdvisors = true;
            o.IncludeToolUseProviders = true;
        });
        Services = services.BuildServiceProvider();
    }

    public RecordingUsageTracker Usage { get; } = new();
    public ServiceProvider Services { get; }
    public ILlmRouter Router => Services.GetRequiredService<ILlmRouter>();
    public ILlmSettingsProvider Settings => Services.GetRequiredService<ILlmSettingsProvider>();

    /// <summary>Adds a keyed OpenAI-compatible source at the server, as a configured model source, and returns its provider name.</summary>
    public string AddSource(FakeChatServer server, string name = "local-test")
    {
        // RequiresApiKey makes the source ask the key provider, which answers test-key.
        var provider = ConfiguredCompatibleProvider.Create(
            new ConfiguredModelSource { Name = name, Kind = "Compatible", Endpoint = server.BaseUrl, Model = "m", RequiresApiKey = true },
            Services.GetRequiredService<ILlmApiKeyProvider>(),
            Services.GetRequiredService<IHttpClientFactory>(),
            Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());
        // Added straight to the registry after the container is built, so the source joins routing
        // like any registered provider.
        Services.GetRequiredService<ILlmProviderRegistry>().RegisterProvider(provider);
        // The registry knows the source by the provider's own name, so callers use this return
        // value.
        return provider.ProviderName;
    }

    /// <summary>Pins the route as the user does; an automatic route's fallback needs a Model Scout receipt instead.</summary>
    public Task PinAsync(string function, string provider, string model, string? fallbackProvider = null, string? fallbackModel = null)
        => Settings.SetFunctionPreferenceAsync(new LlmFunctionPreference
        {
            FunctionType = function,
            PreferredProvider = provider,
            PreferredModel = model,
            FallbackProvider = fallbackProvider,
            FallbackModel = fallbackModel
        }, FunctionPreferenceWriteAuthority.UserPinned);

    public void Dispose()
    {
        // The container is disposed before the folder is deleted, and a failed delete is ignored.
        Services.Dispose();
        try { Directory.Delete(_directory, recursive: true); } catch (IOException) { }
    }
}
