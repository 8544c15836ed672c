/*
 * Fixtures shared by the agent tests: a loopback HTTP server answering OpenAI-compatible chat
 * requests with whatever the test's function returns, a fixed API key provider, a host that
 * composes routing and agent registrations against that server, and a small echo tool. A test
 * builds a FakeChatServer first, passes it to AgentHost along with its registrations, and disposes
 * both. The server records every request body so tests can check what was sent. AgentHost
 * registers the server as a compatible provider after the container is built and exposes its
 * ProviderName, which tests use to pin routes and profiles.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

// The tests change process-wide state (PATH) and take loopback ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeTor.Agent.Tests;

/// <summary>An OpenAI-compatible chat endpoint on 127.0.0.1; each request is answered by the test's function.</summary>
internal sealed class FakeChatServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Called with the zero-based request index and the parsed body; returns the HTTP status and
    /// the response text.
    /// </summary>
    private readonly Func<int, JsonObject, (int Status, string Body)> _answer;
    /// <summary>
    /// Requests answered so far; Interlocked keeps each request's index distinct.
    /// </summary>
    private int _count;

    public FakeChatServer(Func<int, JsonObject, (int Status, string Body)> answer)
    {
        _answer = answer;
        // Binding port 0 lets the OS pick a free loopback port, which is read and released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The accept loop runs in the background until the listener is closed.
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    /// <summary>
    /// Endpoint given to the provider, including the /v1 prefix.
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/v1";
    public ConcurrentQueue<JsonObject> Requests { get; } = new();

    /// <summary>A final text answer.</summary>
    public static string Text(string content) => Completion(new JsonObject { ["role"] = "assistant", ["content"] = content }, "stop");

    /// <summary>An answer that asks for one tool call.</summary>
    public static string ToolCall(string id, string name, JsonObject arguments) => Completion(new JsonObject
    {
        ["role"] = "assistant",
        ["content"] = null,
        ["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = id,
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments.ToJsonString() },
        }),
    }, "tool_calls");

    public static string Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();

    /// <summary>
    /// Wraps a message in a one-choice completion with a fixed id, model and token usage.
    /// </summary>
    private static string Completion(JsonObject message, string finish) => new JsonObject
    {
        ["id"] = "chatcmpl-1",
        ["model"] = "m",
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["finish_reason"] = finish, ["message"] = message }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = 11, ["completion_tokens"] = 7 },
    }.ToJsonString();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            // A body that parses to something other than an object is recorded as an empty object.
            var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
            Requests.Enqueue(body);
            // The index is the count before this request, so the first request gets 0.
            var (status, text) = _answer(Interlocked.Increment(ref _count) - 1, body);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            // Requests are answered one at a time, because the next context is awaited only after
            // this response is closed.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal sealed class FixedKeyProvider : ILlmApiKeyProvider
{
    /// <summary>
    /// Every provider gets the same key and reports one present, so providers that require a key
    /// can be used.
    /// </summary>
    public Task<string?> GetApiKeyAsync(string providerName) => Task.FromResult<string?>("test-key");
    public Task<bool> HasApiKeyAsync(string providerName) => Task.FromResult(true);
}

/// <summary>
/// The agent part composed the way a host composes it: the routing part registered with a settings
/// file in a temp folder and an OpenAI-compatible source at the fake server, then the agent
/// registration under test.
/// </summary>
internal sealed class AgentHost : IDisposable
{
    /// <summary>
    /// A separate temp folder per host for the settings file, deleted on Dispose.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "sydetor-agent-" + Guid.NewGuid().ToString("N"));

    public AgentHost(FakeChatServer server, Action<IServiceCollection> register)
    {
        Directory.CreateDirectory(_directory);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSydeTorLlmRouting(o =>
        {
            // Settings live in this host's own folder, so a preference set in one test doesn't
            // reach another.
            o.UseSettingsProvider(_ => new JsonFileLlmSettingsProvider(Path.Combine(_directory, "llm-settings.json")), ServiceLifetime.Singleton);
            o.UseApiKeyProvider<FixedKeyProvider>();
            o.CloudProviders = LlmCloudProviders.Default;
            o.IncludeToolUseProviders = true;
        });
        // The test's registrations come after routing, so they can replace its services.
        register(services);
        Services = services.BuildServiceProvider();
        // The fake server is registered as a compatible provider only after the container is
        // built, with model m and a key supplied by FixedKeyProvider.
        var provider = ConfiguredCompatibleProvider.Create(
            new ConfiguredModelSource { Name = "local-test", Kind = "Compatible", Endpoint = server.BaseUrl, Model = "m", RequiresApiKey = true },
            Services.GetRequiredService<ILlmApiKeyProvider>(),
            Services.GetRequiredService<IHttpClientFactory>(),
            Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());
        Services.GetRequiredService<ILlmProviderRegistry>().RegisterProvider(provider);
        ProviderName = provider.ProviderName;
    }

    public ServiceProvider Services { get; }
    public string ProviderName { get; }

    /// <summary>
    /// A session whose profile enables exactly the given tools and targets this host's provider
    /// with model m.
    /// </summary>
    public AgentSession Session(IReadOnlyList<ToolDescriptor> tools, int maxIterations = 10) => new()
    {
        ConversationId = "conversation-1",
        TurnId = "turn-1",
        Profile = new AgentProfileSnapshot
        {
            Id = Guid.NewGuid(),
            Name = "Tester",
            SystemPrompt = "You help.",
            EnabledToolIds = tools.Select(tool => tool.ToolId).ToArray(),
            Provider = ProviderName,
            Model = "m",
            MaxIterations = maxIterations,
        },
        Transcript = [],
        Tools = tools,
    };

    public void Dispose()
    {
        Services.Dispose();
        // Cleanup is best effort; an IOException while deleting the folder is ignored.
        try { Directory.Delete(_directory, recursive: true); } catch (IOException) { }
    }
}

internal sealed record EchoInput(string Text);
internal sealed record EchoOutput(string Echoed);

internal static class TestTools
{
    /// <summary>
    /// A cheap read-only tool that reports its input to seen and returns it upper-cased.
    /// </summary>
    public static ToolDescriptor Echo(Action<string>? seen = null) => ToolDescriptor.Create<EchoInput, EchoOutput>(
        "echo", "tests", "Echoes the text back.", ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
        (input, ct) =>
        {
            seen?.Invoke(input.Text);
            return Task.FromResult(new EchoOutput(input.Text.ToUpperInvariant()));
        });

    /// <summary>
    /// Drains the event stream into a list in arrival order.
    /// </summary>
    public static async Task<List<AgentChatEvent>> CollectAsync(IAsyncEnumerable<AgentChatEvent> events)
    {
        var list = new List<AgentChatEvent>();
        await foreach (var evt in events) list.Add(evt);
        return list;
    }
}
