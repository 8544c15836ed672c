/*
 * Exercises the native Ollama driver against FakeOllamaServer, an HttpListener on a free loopback
 * port. It answers the model listing, running-model, version and model-detail endpoints with fixed
 * bodies and passes every other path to the test's chat callback. Most tests build a RoutingHost
 * through CreateHost, which points OLLAMA_HOST at the server only while the host is built. They
 * then call the router or the driver taken from the registry and check the recorded request
 * bodies. Cases cover streaming, tool calls, embeddings, digest checks, context overflow, empty
 * answers after thinking, grammar errors on JSON, refusals, vision probing and window arithmetic.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Providers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeTor.LlmRouting.Tests;

/// <summary>An Ollama server on 127.0.0.1 speaking the native API: /api/tags, /api/ps, /api/show, /api/chat, /api/embed.</summary>
internal sealed class FakeOllamaServer : IDisposable
{
    /// <summary>
    /// Unless a test adds to or edits Tags, this is the only model the server lists.
    /// </summary>
    public const string Model = "llama3.2:3b";
    /// <summary>
    /// The digest listed for every model unless a test sets another.
    /// </summary>
    public const string Digest = "sha256:" + "ab12cd34ab12cd34ab12cd34ab12cd34ab12cd34ab12cd34ab12cd34ab12cd34";

    private readonly HttpListener _listener = new();
    private readonly Func<string, JsonObject, (int Status, string Body)> _chat;

    /// <param name="chat">Answers each /api/chat body; a 200 body of several lines is sent as a stream.</param>
    public FakeOllamaServer(Func<string, JsonObject, (int Status, string Body)> chat)
    {
        _chat = chat;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    public ConcurrentQueue<(string Path, JsonObject Body)> Requests { get; } = new();
    /// <summary>
    /// Tests change this array before CreateHost. Each /api/tags answer sends a deep copy, because
    /// a JsonNode already in this array cannot be added to the response object too.
    /// </summary>
    public JsonArray Tags { get; } = new(new JsonObject { ["name"] = Model, ["size"] = 200_000_000L, ["digest"] = Digest });

    /// <summary>The stream lines of an answer: one line per piece, then the closing line with the counts.</summary>
    public static string Stream(params string[] pieces)
        => string.Concat(pieces.Select(piece => new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = piece }, ["done"] = false }.ToJsonString() + "\n"))
           + new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = "" }, ["done"] = true, ["done_reason"] = "stop", ["prompt_eval_count"] = 12, ["eval_count"] = 5 }.ToJsonString() + "\n";

    /// <summary>
    /// An error body whose error is a plain string, the form the grammar error tests use.
    /// </summary>
    public static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

    /// <summary>Registers the routing part as the app does, with its local Ollama at this server.</summary>
    public RoutingHost CreateHost()
    {
        var previous = Environment.GetEnvironmentVariable("OLLAMA_HOST");
        // The host reads OLLAMA_HOST while it is built, so the value is set only for the
        // constructor and then restored.
        Environment.SetEnvironmentVariable("OLLAMA_HOST", $"127.0.0.1:{Port}");
        try { return new RoutingHost(); }
        finally { Environment.SetEnvironmentVariable("OLLAMA_HOST", previous); }
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            // GET requests such as /api/tags carry no body, so empty text becomes an empty object.
            var body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject ?? [] : [];
            var path = context.Request.Url!.AbsolutePath;
            Requests.Enqueue((path, body));
            var (status, answer) = path switch
            {
                "/api/tags" => (200, new JsonObject { ["models"] = Tags.DeepClone() }.ToJsonString()),
                "/api/ps" => (200, """{"models":[]}"""),
                "/api/version" => (200, """{"version":"0.12.3"}"""),
                "/api/show" => (200, """
                    {"capabilities":["completion","tools"],"model_info":{"general.architecture":"llama","general.parameter_count":3000000000,
                     "llama.context_length":16384,"llama.block_count":2,"llama.attention.head_count":4,"llama.attention.head_count_kv":1,
                     "llama.embedding_length":64}}
                    """),
                _ => _chat(path, body)
            };
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            // More than one newline marks a stream. Stream always adds a closing line, so even one
            // piece gives two lines, while a single JSON line ending in a newline goes out as
            // plain JSON.
            context.Response.ContentType = answer.Count(c => c == '\n') > 1 ? "application/x-ndjson" : "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class OllamaDriverTests
{
    private static JsonObject[] Chats(FakeOllamaServer server) => [.. server.Requests.Where(r => r.Path == "/api/chat").Select(r => r.Body)];

    /// <summary>
    /// Fails the test unless the registry's Ollama provider is the native driver that the direct
    /// calls below need.
    /// </summary>
    private static OllamaLlmProvider Driver(RoutingHost host) => Assert.IsType<OllamaLlmProvider>(host.Services.GetRequiredService<ILlmProviderRegistry>().GetProvider("Ollama"));

    [Fact]
    public async Task Registered_router_sends_a_chat_to_the_native_Ollama_driver_and_returns_the_streamed_answer()
    {
        using var server = new FakeOllamaServer((_, _) => (200, FakeOllamaServer.Stream("Hello ", "from Ollama")));
        using var host = server.CreateHost();
        await host.PinAsync("vibe-builder", "Ollama", FakeOllamaServer.Model);

        var answer = await host.Router.GenerateResponseAsync("vibe-builder", "Say hello", new LlmRouterOptions { MaxTokens = 64 });

        // The two streamed pieces are joined into one answer.
        Assert.Equal("Hello from Ollama", answer);
        var chat = Assert.Single(Chats(server));
        Assert.Equal(FakeOllamaServer.Model, (string?)chat["model"]);
        Assert.True((bool?)chat["stream"]);
        Assert.Equal("Say hello", (string?)chat["messages"]![0]!["content"]);
        // MaxTokens is sent as Ollama's num_predict option.
        Assert.Equal(64, (int?)chat["options"]!["num_predict"]);
        var usage = Assert.Single(host.Usage.Records);
        // The token counts come from the stream's closing line: 12 prompt and 5 answer.
        Assert.Equal(("Ollama", FakeOllamaServer.Model, 12, 5, true), (usage.Provider, usage.Model, usage.InputTokens, usage.OutputTokens, usage.WasSuccessful));
    }

    [Fact]
    public async Task Registered_router_runs_a_tool_turn_over_native_chat_and_reads_the_tool_call()
    {
        // A single JSON line, so the server sends it as application/json rather than a stream.
        var toolCall = new JsonObject
        {
            ["message"] = new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = "",
                ["tool_calls"] = new JsonArray(new JsonObject { ["function"] = new JsonObject { ["name"] = "get_weather", ["arguments"] = new JsonObject { ["city"] = "Oslo" } } })
            },
            ["done"] = true,
            ["done_reason"] = "stop",
            ["prompt_eval_count"] = 30,
            ["eval_count"] = 9
        }.ToJsonString() + "\n";
        using var server = new FakeOllamaServer((_, _) => (200, toolCall));
        using var host = server.CreateHost();
        await host.PinAsync("agent-chat", "Ollama", FakeOllamaServer.Model);

        var response = await host.Router.ChatWithToolsAsync("agent-chat", new ChatToolUseRequest
        {
            SystemPrompt = "Use tools.",
            Messages =
            [
                ChatMessage.Text(ChatRole.User, "Weather in Oslo?"),
                new ChatMessage(ChatRole.Assistant, [new ToolUsePart("c1", "get_time", new JsonObject { ["zone"] = "CET" })]),
                new ChatMessage(ChatRole.Tool, [new ToolResultPart("c1", "12:00")])
            ],
            Tools = [new ChatToolDefinition("get_weather", "Weather for a city", new JsonObject { ["type"] = "object" })]
        });

        Assert.True(response.Success, response.Error);
        // The stop reason is ToolUse although done_reason says stop, so it follows from the tool
        // call in the message.
        Assert.Equal(ChatStopReason.ToolUse, response.StopReason);
        var call = Assert.Single(response.ToolCalls);
        Assert.Equal(("get_weather", "Oslo"), (call.Name, (string?)call.Input["city"]));
        var chat = Assert.Single(Chats(server));
        // The system prompt goes out as the first message, ahead of the conversation.
        Assert.Equal(["system", "user", "assistant", "tool"], chat["messages"]!.AsArray().Select(m => (string?)m!["role"]));
        // Tool arguments are sent as a JSON object, not as a string.
        Assert.Equal("CET", (string?)chat["messages"]![2]!["tool_calls"]![0]!["function"]!["arguments"]!["zone"]);
        // The tool result part carries only the id c1, so get_time comes from matching it to the
        // earlier assistant call.
        Assert.Equal("get_time", (string?)chat["messages"]![3]!["tool_name"]);
        Assert.Equal("get_weather", (string?)chat["tools"]![0]!["function"]!["name"]);
    }

    [Fact]
    public async Task Registered_router_embeds_on_the_local_runtime_and_falls_back_to_the_older_endpoint()
    {
        // The newer endpoint answers 404; every other path, including /api/embeddings, gets the
        // older single-vector shape.
        using var server = new FakeOllamaServer((path, _) => path == "/api/embed"
            ? (404, "404 page not found")
            : (200, """{"embedding":[0.5,0.25]}"""));
        // The listed digest is the approved artifact's, so this model passes the check the next
        // test fails.
        server.Tags.Add(new JsonObject { ["name"] = EmbeddingModelDefaults.Model, ["digest"] = "sha256:" + EmbeddingModelDefaults.ArtifactDigest });
        using var host = server.CreateHost();
        await host.PinAsync("text-embedding", "Ollama", EmbeddingModelDefaults.Model);

        var result = await host.Router.GenerateEmbeddingAsync("text-embedding", "hello");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal([0.5f, 0.25f], result.Vector);
        // The newer endpoint is tried first, and the older one only after its 404.
        Assert.Equal(["/api/embed", "/api/embeddings"], server.Requests.Select(r => r.Path).Where(p => p.Contains("embed")));
        // The older endpoint takes the text as prompt.
        Assert.Equal("hello", (string?)server.Requests.Single(r => r.Path == "/api/embeddings").Body["prompt"]);
    }

    [Fact]
    public async Task Embedding_model_that_is_not_the_approved_artifact_is_refused_before_inference()
    {
        using var server = new FakeOllamaServer((_, _) => (200, """{"embeddings":[[1.0]]}"""));
        // Same name as the approved model but with the server's general digest, so the name alone
        // does not pass.
        server.Tags.Add(new JsonObject { ["name"] = EmbeddingModelDefaults.Model, ["digest"] = FakeOllamaServer.Digest });
        using var host = server.CreateHost();

        var result = await Driver(host).GenerateEmbeddingAsync("hello", EmbeddingModelDefaults.Model);

        Assert.False(result.Success);
        Assert.Contains("not the approved version", result.ErrorMessage);
        // The refusal comes before any embedding endpoint is called.
        Assert.DoesNotContain(server.Requests, r => r.Path.StartsWith("/api/embed", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Context_overflow_reloads_the_model_once_at_a_larger_window_and_a_second_overflow_fails()
    {
        // A request without num_ctx gets an overflow reporting 5,000 prompt tokens against a 4,096
        // window; a request that sets num_ctx gets an answer.
        using var server = new FakeOllamaServer((_, body) => body["options"]?["num_ctx"] is null
            ? (400, """{"error":{"message":"the request exceeds the available context size","n_prompt_tokens":5000,"n_ctx":4096}}""")
            : (200, FakeOllamaServer.Stream("fits now")));
        using var host = server.CreateHost();
        var driver = Driver(host);

        // max_tokens 1000 is the answer allowance that the resized window adds to the prompt size.
        var answer = await driver.GenerateResponseAsync("long prompt", FakeOllamaServer.Model, new() { ["max_tokens"] = 1000 });

        Assert.True(answer.Success, answer.ErrorMessage);
        Assert.Equal("fits now", answer.Content);
        Assert.Contains("ollama:context-window-resized", answer.Diagnostics);
        // 5,000 prompt tokens and 1,000 to answer need 6,000; the window doubles from 4,096.
        Assert.Equal([null, 8192], Chats(server).Select(c => (int?)c["options"]?["num_ctx"]));

        // 20,000 prompt tokens exceed the 16,384 trained length from /api/show, so no larger
        // window can hold them.
        using var tooSmall = new FakeOllamaServer((_, _) => (400, """{"error":{"message":"the request exceeds the available context size","n_prompt_tokens":20000,"n_ctx":4096}}"""));
        using var second = tooSmall.CreateHost();
        var refused = await Driver(second).GenerateResponseAsync("huge prompt", FakeOllamaServer.Model);

        Assert.False(refused.Success);
        Assert.Contains("cannot hold this request without truncating it", refused.ErrorMessage);
        // Only the first request was sent; no resized retry was made.
        Assert.Single(Chats(tooSmall));
    }

    [Fact]
    public async Task Empty_streamed_answer_after_thinking_is_asked_again_whole_with_thinking_off()
    {
        // A stream whose only text is thinking, ending in an empty final answer.
        var thinkingOnly = new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = "", ["thinking"] = "Let me think..." }, ["done"] = false }.ToJsonString() + "\n"
                           + new JsonObject { ["message"] = new JsonObject { ["content"] = "" }, ["done"] = true, ["eval_count"] = 40 }.ToJsonString() + "\n";
        // Streamed requests get the thinking-only stream; the non-streamed retry gets a whole
        // answer.
        using var server = new FakeOllamaServer((_, body) => (bool?)body["stream"] == true
            ? (200, thinkingOnly)
            : (200, """{"message":{"role":"assistant","content":"The answer."},"done":true,"prompt_eval_count":8,"eval_count":3}"""));
        using var host = server.CreateHost();

        var answer = await Driver(host).GenerateResponseAsync("question", FakeOllamaServer.Model);

        Assert.True(answer.Success, answer.ErrorMessage);
        Assert.Equal("The answer.", answer.Content);
        Assert.True(answer.HiddenReasoningSuppressionRequested);
        // The first request streams and leaves think unset; the retry turns off both streaming and
        // thinking.
        Assert.Equal([(true, null), (false, false)], Chats(server).Select(c => ((bool?)c["stream"], (bool?)c["think"])));
    }

    [Fact]
    public async Task Grammar_fault_on_a_json_request_is_retried_once_on_the_cpu_and_the_answer_must_be_json()
    {
        // Requests without num_gpu fail with the grammar error; requests that set it get a JSON
        // answer streamed in two pieces.
        using var server = new FakeOllamaServer((_, body) => body["options"]?["num_gpu"] is null
            ? (500, FakeOllamaServer.Error("failed to initialize grammar sampler"))
            : (200, FakeOllamaServer.Stream("{\"ok\":", "true}")));
        using var host = server.CreateHost();
        var driver = Driver(host);

        // response_format json_object becomes Ollama's format json on every request, retries
        // included.
        var answer = await driver.GenerateResponseAsync("json please", FakeOllamaServer.Model, new() { ["response_format"] = "json_object" });
        var remembered = await driver.GenerateResponseAsync("json again", FakeOllamaServer.Model, new() { ["response_format"] = "json_object" });

        Assert.True(answer.Success, answer.ErrorMessage);
        Assert.Equal("{\"ok\":true}", answer.Content);
        // The recovery diagnostic also appears on the second call, which went to the CPU without
        // meeting the error.
        Assert.Contains("ollama:cpu-grammar-recovery", remembered.Diagnostics);
        // The second request goes to the CPU at once: the recovery is remembered for this node, model and format.
        Assert.Equal([null, 0, 0], Chats(server).Select(c => (int?)c["options"]?["num_gpu"]));
        Assert.All(Chats(server), c => Assert.Equal("json", (string?)c["format"]));

        // Here the CPU retry succeeds over HTTP, but its text is not JSON, so the JSON check still
        // rejects it.
        using var prose = new FakeOllamaServer((_, body) => body["options"]?["num_gpu"] is null
            ? (500, FakeOllamaServer.Error("failed to initialize grammar sampler"))
            : (200, FakeOllamaServer.Stream("not json")));
        using var proseHost = prose.CreateHost();
        var rejected = await Driver(proseHost).GenerateResponseAsync("json please", FakeOllamaServer.Model, new() { ["response_format"] = "json_object" });
        Assert.False(rejected.Success);
        Assert.Contains("not valid JSON", rejected.ErrorMessage);
    }

    [Fact]
    public async Task Local_only_and_pinned_artifact_requests_are_blocked_before_anything_is_sent()
    {
        using var server = new FakeOllamaServer((_, _) => (200, FakeOllamaServer.Stream("should not run")));
        using var host = server.CreateHost();
        var driver = Driver(host);
        // TranslateExecution turns a request control into wire settings, which are passed as the
        // options dictionary of the calls below.
        Dictionary<string, object> Controls(LlmRequestControl control)
            => driver.TranslateExecution(FakeOllamaServer.Model, new LlmGenerationParameters(), control).WireSettings.ToDictionary(p => p.Key, p => p.Value!);

        var cloud = await driver.GenerateResponseAsync("secret", "gpt-oss:120b-cloud", Controls(new() { PrivacyClass = LlmPrivacyClass.LocalOnly }));
        // The expected digest differs from the one the server lists for this model.
        var changed = await driver.GenerateResponseAsync("hello", FakeOllamaServer.Model, Controls(new() { ExpectedArtifactDigest = "sha256:" + new string('0', 64) }));

        Assert.Contains("cannot satisfy LocalOnly privacy", cloud.ErrorMessage);
        Assert.Contains("artifact mismatch", changed.ErrorMessage);
        // Both refusals happen before any chat is sent.
        Assert.Empty(Chats(server));
    }

    [Fact]
    public async Task Resource_preflight_blocks_a_model_larger_than_this_machine_before_it_loads()
    {
        using var server = new FakeOllamaServer((_, _) => (200, FakeOllamaServer.Stream("should not run")));
        // 1 << 50 bytes is 1,125,899,906,842,624, exactly one pebibyte.
        server.Tags.Add(new JsonObject { ["name"] = "giant:1t", ["size"] = 1L << 50, ["digest"] = FakeOllamaServer.Digest });
        using var host = server.CreateHost();

        var blocked = await Driver(host).GenerateResponseAsync("hello", "giant:1t");

        Assert.False(blocked.Success);
        Assert.Contains("exceeds this computer's usable memory", blocked.ErrorMessage);
        Assert.Empty(Chats(server));
    }

    private sealed class NoQueue : ILocalLlmRuntimeManager
    {
        /// <summary>
        /// Hands back a MemoryStream as the lease, so acquiring completes at once.
        /// </summary>
        public Task<IDisposable> AcquireAsync(LocalLlmRuntimeRequest request, CancellationToken ct = default) => Task.FromResult<IDisposable>(new MemoryStream());
    }

    [Fact]
    public async Task Image_test_finds_a_model_entered_without_the_latest_tag_that_the_server_lists()
    {
        using var server = new FakeOllamaServer((_, _) => (500, FakeOllamaServer.Error("no image support")));
        // The server lists the model only with its latest tag, while the test asks for plain
        // llava.
        server.Tags[0]!["name"] = "llava:latest";
        using var host = server.CreateHost();
        var setup = new OllamaSetupClient(host.Services.GetRequiredService<IHttpClientFactory>());

        // The base URL here has no /v1 path.
        var probe = await setup.TestVisionAsync($"http://127.0.0.1:{server.Port}", "llava", new NoQueue());

        // The image chat fails with a 500, so the probe does not pass, yet it already matched the
        // listed model and read its digest.
        Assert.False(probe.Passed);
        Assert.Equal(FakeOllamaServer.Digest, probe.ArtifactDigest);
        // Exactly one chat reached the server, so the short name was matched before the image
        // request.
        Assert.Single(Chats(server));
    }

    [Fact]
    public void Overflow_replies_are_read_and_windows_grow_within_the_model_trained_length()
    {
        // The overflow figures are read from the error object's n_prompt_tokens and n_ctx.
        Assert.True(OllamaContextWindowSizing.TryReadOverflow(HttpStatusCode.BadRequest,
            """{"error":{"message":"the request exceeds the available context size","n_prompt_tokens":9000,"n_ctx":8192}}""", out var prompt, out var window));
        Assert.Equal((9000, 8192), (prompt, window));
        // An error given as a plain string is not read as an overflow.
        Assert.False(OllamaContextWindowSizing.TryReadOverflow(HttpStatusCode.BadRequest, """{"error":"model does not support tools"}""", out _, out _));

        var small = new OllamaModelContextProfile(TrainedContextTokens: 16384, Layers: 2, KeyValueHeads: 1, KeyLength: 16, ValueLength: 16);
        // 10,000 tokens round up to 10,240, the next multiple of 1,024, which stays within the
        // 16,384 trained length.
        Assert.Equal(new OllamaContextWindowPlan(10240, null), OllamaContextWindowSizing.Plan(10000, 4096, small, 0, tokensEstimated: false));
        // An estimated count gets headroom: 10,000 becomes 12,500, rounded up to whole blocks.
        Assert.Equal(new OllamaContextWindowPlan(13312, null), OllamaContextWindowSizing.Plan(10000, 4096, small, 0, tokensEstimated: true));
        // 20,000 tokens cannot fit within the 16,384 trained length, so no window is planned.
        Assert.Null(OllamaContextWindowSizing.Plan(20000, 4096, small, 0, tokensEstimated: false).WindowTokens);
        // A window already at the 16,384 trained length leaves no larger size to plan, so the
        // result is null even though 9,000 tokens would fit.
        Assert.Null(OllamaContextWindowSizing.Plan(9000, 16384, small, 0, tokensEstimated: false).WindowTokens);
    }
}
