/*
 * Checks the assistant's jobs, with the model reached over real HTTP at a listener on 127.0.0.1.
 * The jobs are building, editing, chatting with tools, running agents, interpreting form commands,
 * and falling back when no model is set up. HostAsync applies the program's registrations and
 * initialises the engine. When given a server, it registers a compatible provider pointing at that
 * server and saves settings that make it the default route; given null, no model is configured.
 * Each ModelServer records every request body, so tests can check the prompt, the requested
 * response format, and the JSON Schema embedded in the prompt, which SchemaIn extracts.
 * Completion, ToolCall and Message build the reply envelope.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Chat;
using SydeTor.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Models;

// The tests take loopback ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeTor.Vibes.Tests;

/// <summary>Each test picks the Ollama server it reaches; one running on this machine (the model stand-in) is never it.</summary>
internal static class NoAmbientOllama
{
    /// <summary>
    /// A module initializer runs before any code in the assembly, so the variable is already set
    /// when the first test builds its providers.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:9");
}

/// <summary>
/// The assistant's jobs as the program registers them (model routing, chat, AddVibesEngine), with the model reached at an
/// OpenAI-compatible listener on 127.0.0.1 that the settings make the default route.
/// </summary>
public sealed class VibeAssistantTests : IDisposable
{
    /// <summary>
    /// The directory is created in HostAsync, not here.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "vibes-assistant-" + Guid.NewGuid().ToString("n"));
    /// <summary>
    /// Holds every provider and server a test creates, in creation order, so Dispose can release
    /// them.
    /// </summary>
    private readonly List<IDisposable> _owned = [];

    public void Dispose()
    {
        // Disposing in reverse means a provider built after its server is disposed before the
        // server's listener closes.
        foreach (var owned in Enumerable.Reverse(_owned)) owned.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>The program's registrations; with a server, its endpoint is a model source and the settings' default route.</summary>
    private async Task<ServiceProvider> HostAsync(ModelServer? server)
    {
        Directory.CreateDirectory(_dir);
        var services = new ServiceCollection();
        services.AddSydeTorLlmRouting(o =>
        {
            // Settings live in a JSON file inside the test's own folder, so saved routes do not
            // outlast the test.
            o.UseSettingsProvider(_ => new JsonFileLlmSettingsProvider(Path.Combine(_dir, "llm-settings.json")), ServiceLifetime.Singleton);
            o.UseApiKeyProvider<NoKeys>();
            o.CloudProviders = LlmCloudProviders.Default;
            o.Ollama = OllamaRegistration.Local;
            o.IncludeToolUseProviders = true;
        });
        services.AddSydeTorChat();
        services.AddVibesEngine(o => o.DatabasePath = Path.Combine(_dir, "vibes.db"));
        var provider = services.BuildServiceProvider();
        _owned.Add(provider);
        // The engine is initialised before any test uses it.
        await provider.GetRequiredService<IVibeService>().InitializeAsync();

        if (server is not null)
        {
            // The source needs no API key, and NoKeys has none to give. Its endpoint is the
            // server's /v1 base, and its model is "m".
            var source = ConfiguredCompatibleProvider.Create(
                new ConfiguredModelSource { Name = "test-model", Kind = "Compatible", Endpoint = server.BaseUrl, Model = "m", RequiresApiKey = false },
                provider.GetRequiredService<ILlmApiKeyProvider>(),
                provider.GetRequiredService<IHttpClientFactory>(),
                provider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());
            // The provider is registered first, then named as the saved default route with model
            // "m". A failed save stops the test with its error.
            provider.GetRequiredService<ILlmProviderRegistry>().RegisterProvider(source);
            var saved = await provider.GetRequiredService<ILlmSettingsProvider>().SaveProviderAsync(
                new LlmProviderSettings { ProviderName = source.ProviderName, DefaultModel = "m" });
            Assert.True(saved.Success, saved.Error);
        }
        return provider;
    }

    /// <summary>
    /// The server is tracked for disposal before being handed to the test.
    /// </summary>
    private ModelServer Server(Func<JsonObject, string> answer)
    {
        var server = new ModelServer(answer);
        _owned.Add(server);
        return server;
    }

    /// <summary>
    /// Offline, this description builds the "Task Tracker" app. Later tests rely on its title,
    /// notes, priority and status fields, and on its "To do" default status.
    /// </summary>
    private static async Task<VibeAppDefinition> OfflineTasksAsync(IVibeService vibes)
    {
        var built = await vibes.CreateAppOfflineAsync("a to-do list for my chores");
        Assert.True(built.Success, built.Message);
        return built.App!;
    }

    [Fact]
    public async Task App_is_built_from_the_assistants_design_with_workflow_reference_and_agent_and_stored()
    {
        // The design contains several cases the builder must handle. The field type "hologram" is
        // unknown, "references" uses the plural "Places", the guard names a field by its label,
        // and the agent time is written "7:30" without a leading zero.
        var design = new JsonObject
        {
            ["name"] = "Bird Log",
            ["icon"] = "🐦",
            ["entities"] = new JsonArray(
                new JsonObject
                {
                    ["name"] = "Sighting",
                    ["plural"] = "Sightings",
                    ["fields"] = new JsonArray(
                        new JsonObject { ["label"] = "Species", ["type"] = "text", ["required"] = true },
                        new JsonObject { ["label"] = "Seen on", ["type"] = "date" },
                        new JsonObject { ["label"] = "Place", ["type"] = "reference", ["references"] = "Places" },
                        new JsonObject { ["label"] = "Count", ["type"] = "hologram" }),
                    ["workflowField"] = "Review",
                    ["workflow"] = new JsonObject
                    {
                        ["states"] = new JsonArray(
                            new JsonObject { ["name"] = "Reported", ["isInitial"] = true, ["next"] = new JsonArray("Confirmed") },
                            new JsonObject { ["name"] = "Confirmed", ["isApproved"] = true }),
                        ["guards"] = new JsonArray(new JsonObject { ["to"] = "Confirmed", ["requireFields"] = new JsonArray("Seen on") }),
                    },
                },
                new JsonObject { ["name"] = "Place", ["fields"] = new JsonArray(new JsonObject { ["label"] = "Name", ["type"] = "text" }) }),
            ["agents"] = new JsonArray(new JsonObject { ["name"] = "Morning digest", ["instruction"] = "Summarise yesterday's sightings.", ["timesOfDay"] = new JsonArray("7:30") }),
        };
        // The server answers every request with the same design.
        var server = Server(_ => Completion(design.ToJsonString()));
        var vibes = (await HostAsync(server)).GetRequiredService<IVibeService>();

        var built = await vibes.CreateAppFromTextAsync("track the birds I see and where");

        Assert.True(built.Success, built.Message);
        // No warning means the model's design was accepted and the offline fallback did not run.
        Assert.Null(built.Warning);
        var app = (await vibes.GetAppBySlugAsync(built.App!.Slug))!;
        Assert.Equal(("Bird Log", "track the birds I see and where"), (app.Name, app.SourcePrompt));
        // Labels become snake_case names, and the workflow's field "status" comes last. The
        // unknown type falls back to Text.
        Assert.Equal(["species", "seen_on", "place", "count", "status"], app.Schema.Fields.Select(f => f.Name));
        Assert.Equal(VibeFieldType.Text, app.Schema.Field("count")!.Type);
        Assert.Equal(app.SecondaryEntities[0].EntityId, app.Schema.Field("place")!.ReferenceEntityId);
        var status = app.Schema.Field("status")!;
        Assert.Equal(["Reported", "Confirmed"], status.Options);
        Assert.Equal("Reported", status.DefaultValue);
        Assert.Equal(["seen_on"], Assert.Single(status.Workflow!.Guards).RequireFields);
        var agent = Assert.Single(app.Agents);
        // A timesOfDay entry makes the agent Scheduled, and "7:30" is normalised to "07:30".
        Assert.Equal((VibeAgentLoopType.Scheduled, "07:30"), (agent.LoopType, Assert.Single(agent.Schedule!.TimesOfDay)));

        // Building made exactly one model call. It asked for a JSON object, and its prompt
        // requires name and entities.
        var request = Assert.Single(server.Requests);
        Assert.Equal("json_object", (string?)request["response_format"]!["type"]);
        Assert.EndsWith("Description: track the birds I see and where", (string?)request["messages"]![0]!["content"]);
        Assert.Equal(["name", "entities"], SchemaIn(request)["required"]!.AsArray().Select(n => (string?)n));
        // Only species is given; the record gets the workflow's initial state as its status.
        var (ok, validation, record) = await vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["species"] = "Robin" } });
        Assert.True(ok, string.Join(" ", validation.Errors.Select(e => e.Message)));
        Assert.Equal("Reported", record!["status"]);
    }

    [Fact]
    public async Task Edit_applies_the_changes_that_fit_keeps_the_records_and_refuses_one_where_none_fit()
    {
        var changes = new JsonArray(
            new JsonObject { ["action"] = "add_field", ["field"] = "Estimate", ["value"] = "number" },
            new JsonObject { ["action"] = "rename_field", ["field"] = "Notes", ["value"] = "Details" },
            new JsonObject { ["action"] = "set_options", ["field"] = "priority", ["value"] = "", ["options"] = new JsonArray("Low", "High", "Urgent") },
            new JsonObject { ["action"] = "remove_field", ["field"] = "Colour", ["value"] = "" });
        // The queue holds one answer per EditAppAsync call, in order.
        var answers = new Queue<string>([
            new JsonObject { ["changes"] = changes }.ToJsonString(),
            new JsonObject { ["changes"] = new JsonArray(new JsonObject { ["action"] = "remove_field", ["field"] = "Colour", ["value"] = "" }) }.ToJsonString(),
        ]);
        var server = Server(_ => Completion(answers.Dequeue()));
        var vibes = (await HostAsync(server)).GetRequiredService<IVibeService>();
        var app = await OfflineTasksAsync(vibes);
        var (added, _, _) = await vibes.CreateRecordAsync(app, new VibeRecord { Values = new() { ["title"] = "Buy milk", ["notes"] = "oat" } });
        Assert.True(added);

        // Three changes fit the Task Tracker. "Colour" does not exist, so that change is reported
        // in the message while the others are still applied.
        var edited = await vibes.EditAppAsync(app.Id, "add an estimate, call notes details, priorities low high urgent");

        Assert.True(edited.Success, edited.Message);
        Assert.Contains("There is no field called “Colour”", edited.Message);
        var stored = (await vibes.GetAppAsync(app.Id))!;
        Assert.Equal(VibeFieldType.Number, stored.Schema.Field("estimate")!.Type);
        Assert.Equal("Details", stored.Schema.Field("notes")!.Label);
        Assert.Equal(["Low", "High", "Urgent"], stored.Schema.Field("priority")!.Options);
        // Renaming changes the label only, so the stored "notes" value survives under the same
        // name.
        Assert.Equal("oat", Assert.Single(await vibes.QueryRecordsAsync(stored, new VibeQuery()))["notes"]);
        Assert.Contains("Change request: add an estimate", (string?)server.Requests.First()["messages"]![0]!["content"]);
        Assert.Equal(["changes"], SchemaIn(server.Requests.First())["required"]!.AsArray().Select(n => (string?)n));

        // This time none of the changes fit, so the edit fails. UpdatedUtc being unchanged shows
        // nothing was saved.
        var refused = await vibes.EditAppAsync(app.Id, "remove the colour");
        Assert.False(refused.Success);
        Assert.Equal(stored.UpdatedUtc, (await vibes.GetAppAsync(app.Id))!.UpdatedUtc);
    }

    [Fact]
    public async Task Assistant_chat_answers_through_the_picked_model_after_running_the_tool_it_asked_for()
    {
        // Until a tool message is present, the server asks for assistant_list_apps. Once one is
        // present, it answers by quoting the last tool result, so a chat takes two requests.
        var server = Server(body => body["messages"]!.AsArray().Any(m => (string?)m!["role"] == "tool")
            ? Completion("From the tool: " + (string?)body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "tool")!["content"])
            : ToolCall("call-1", "assistant_list_apps", new JsonObject()));
        var provider = await HostAsync(server);
        await OfflineTasksAsync(provider.GetRequiredService<IVibeService>());
        using var scope = provider.CreateScope();
        var chat = scope.ServiceProvider.GetRequiredService<IVibeAssistantChatService>();
        // The registered compatible source's name starts with "Compatible-" and is passed to
        // AskAsync as the source.
        var source = provider.GetRequiredService<ILlmProviderRegistry>().GetAllProviders().Single(p => p.ProviderName.StartsWith("Compatible-")).ProviderName;
        var progress = new List<string>();

        var answer = await chat.AskAsync("What apps do I have?", null, source, "picked", progress.Add);

        Assert.StartsWith("From the tool: ", answer);
        Assert.Contains("Task Tracker", answer);
        Assert.Equal(new[] { new VibeAssistantMessage(true, "What apps do I have?"), new VibeAssistantMessage(false, answer) }, chat.Messages);
        // Listing the apps reports one progress line.
        Assert.Equal(["Looking at your apps…"], progress);
        // Every request must carry the model named in the call, "picked", not the route's default
        // "m".
        Assert.All(server.Requests, r => Assert.Equal("picked", (string?)r["model"]));
        Assert.Equal("assistant_list_apps", (string?)server.Requests.First()["tools"]![0]!["function"]!["name"]);

        chat.Reset();
        Assert.Empty(chat.Messages);
    }

    [Fact]
    public async Task Scheduled_agent_run_writes_a_record_with_its_tool_and_its_outcome_is_stored()
    {
        // The final answer has two lines; the test expects the stored summary to be only the
        // first.
        var server = Server(body => body["messages"]!.AsArray().Any(m => (string?)m!["role"] == "tool")
            ? Completion("Added a reminder task.\nNothing else to do.")
            : ToolCall("call-1", "vibe_create_record", new JsonObject { ["values"] = new JsonObject { ["title"] = "Water the plants", ["priority"] = "High" } }));
        var provider = await HostAsync(server);
        var vibes = provider.GetRequiredService<IVibeService>();
        var app = await OfflineTasksAsync(vibes);
        app.Agents.Add(new VibeAgent
        {
            Name = "Gardener",
            Instruction = "Every morning add a task to water the plants.",
            LoopType = VibeAgentLoopType.Scheduled,
            Schedule = new VibeAgentSchedule { TimesOfDay = ["08:00"] },
        });
        app = await vibes.SaveAppAsync(app);

        // As VibeAgentScheduler runs a due agent: a fresh scope, the registered runner, no extra instruction, not interactive.
        VibeAgentRunResult result;
        // The scope is disposed before the results are read back.
        using (var scope = provider.CreateScope())
            result = await scope.ServiceProvider.GetRequiredService<IVibeAgentRunner>().RunAsync(app.Id, app.Agents[0].Id, null, false);

        Assert.True(result.Ok, result.Summary);
        Assert.Equal("Added a reminder task.", result.Summary);
        var task = Assert.Single(await vibes.QueryRecordsAsync(app, new VibeQuery()));
        // The tool call set title and priority; status takes the app's default, "To do".
        Assert.Equal(("Water the plants", "High", "To do"), (task["title"], task["priority"], task["status"]));
        var agent = Assert.Single((await vibes.GetAppAsync(app.Id))!.Agents);
        Assert.Equal(("ok", "Added a reminder task."), (agent.LastRunStatus, agent.LastRunSummary));
        Assert.NotNull(agent.LastRunUtc);
        Assert.Contains("Every morning add a task", (string?)server.Requests.First()["messages"]![0]!["content"]);
    }

    [Theory]
    [InlineData(false, "error")]
    [InlineData(true, "ok")]
    public async Task Agent_run_that_never_finishes_fails_unless_it_was_started_by_the_user(bool allowUnfinished, string status)
    {
        // Every reply is a new tool call with a fresh id, so the model never finishes. The runner
        // must stop after MaxSteps requests.
        var server = Server(_ => ToolCall("call-" + Guid.NewGuid().ToString("n"), "vibe_query_records", new JsonObject()));
        var provider = await HostAsync(server);
        var vibes = provider.GetRequiredService<IVibeService>();
        var app = await OfflineTasksAsync(vibes);
        app.Agents.Add(new VibeAgent { Name = "Looper", Instruction = "Keep reading." });
        app = await vibes.SaveAppAsync(app);

        using var scope = provider.CreateScope();
        // The fourth argument decides whether running out of steps still counts as success. The
        // stored status follows it: "ok" when allowed, "error" otherwise.
        var result = await scope.ServiceProvider.GetRequiredService<IVibeAgentRunner>().RunAsync(app.Id, app.Agents[0].Id, null, allowUnfinished);

        Assert.Equal(allowUnfinished, result.Ok);
        Assert.Equal(VibeAgentRunner.MaxSteps, server.Requests.Count);
        Assert.Equal(status, Assert.Single((await vibes.GetAppAsync(app.Id))!.Agents).LastRunStatus);
    }

    [Fact]
    public async Task Form_command_becomes_ops_on_known_fields_that_the_designer_applies_and_the_engine_stores()
    {
        // Only the first two ops are valid. "Colour" is not a field, and "paint" is not an op
        // kind. The type "integer" is expected back as "Integer".
        var ops = new JsonArray(
            new JsonObject { ["kind"] = "set_width", ["field"] = "Notes", ["value"] = "half" },
            new JsonObject { ["kind"] = "add_field", ["field"] = "Effort", ["value"] = "integer" },
            new JsonObject { ["kind"] = "rename", ["field"] = "Colour", ["value"] = "Hue" },
            new JsonObject { ["kind"] = "paint", ["field"] = "Title", ["value"] = "red" });
        var server = Server(_ => Completion(new JsonObject { ["ops"] = ops }.ToJsonString()));
        var provider = await HostAsync(server);
        var vibes = provider.GetRequiredService<IVibeService>();
        var app = await OfflineTasksAsync(vibes);
        var schema = app.Schema;

        var result = await provider.GetRequiredService<IVibeFormCommandInterpreter>().InterpretAsync("make notes half width and add effort", schema);

        Assert.Equal(new[] { new VibeFormOp(VibeFormOpKind.SetWidth, "Notes", "half"), new VibeFormOp(VibeFormOpKind.AddField, "Effort", "Integer") }, result.Ops);
        Assert.Contains("There is no field called “Colour”", result.Message);
        Assert.Contains("“paint” is not something the form designer can do", result.Message);
        Assert.Equal(["ops"], SchemaIn(Assert.Single(server.Requests))["required"]!.AsArray().Select(n => (string?)n));
        // Apply changes the schema object passed to it, and that same object is then saved.
        VibeFormCommandApplier.Apply(schema, result.Ops);
        var (saved, _) = await vibes.UpdateAppSchemaAsync(app.Id, schema);
        var stored = (await vibes.GetAppAsync(saved.Id))!.Schema;
        Assert.Equal(VibeFieldType.Integer, stored.Field("effort")!.Type);
        // The stored form must place notes at half width.
        Assert.Contains(stored.ResolveFormFields(), f => f.Field.Name == "notes" && f.Width == VibeFieldWidth.Half);
    }

    /// <summary>
    /// The first case is valid JSON with no entities; the second is not JSON at all.
    /// </summary>
    [Theory]
    [InlineData("{\"name\":\"Empty\",\"entities\":[]}")]
    [InlineData("I'd rather not design that.")]
    public async Task Answer_the_platform_rejects_falls_back_to_the_offline_generator_with_a_warning(string answer)
    {
        var server = Server(_ => Completion(answer));
        var vibes = (await HostAsync(server)).GetRequiredService<IVibeService>();

        var built = await vibes.CreateAppFromTextAsync("a to-do list for my chores");

        Assert.True(built.Success, built.Message);
        Assert.Equal("Task Tracker", built.App!.Name);
        // The fallback still succeeds and stores the offline app, but flags it with a warning.
        Assert.Contains("offline designer built this app", built.Warning);
        Assert.NotNull(await vibes.GetAppAsync(built.App.Id));
    }

    [Fact]
    public async Task Without_a_model_configured_building_goes_offline_and_the_other_jobs_say_so()
    {
        var provider = await HostAsync(server: null);
        var vibes = provider.GetRequiredService<IVibeService>();

        var built = await vibes.CreateAppFromTextAsync("a to-do list for my chores");
        Assert.True(built.Success, built.Message);
        // With no model configured, building goes offline without a warning, unlike the
        // rejected-answer case above.
        Assert.Null(built.Warning);
        Assert.Equal("Task Tracker", built.App!.Name);

        var edit = await vibes.EditAppAsync(built.App.Id, "add a colour field");
        Assert.False(edit.Success);
        Assert.Contains("none is set up", edit.Message);

        var command = await provider.GetRequiredService<IVibeFormCommandInterpreter>().InterpretAsync("make notes half width", built.App.Schema);
        Assert.Empty(command.Ops);
        Assert.Contains("No assistant is set up", command.Message);

        built.App.Agents.Add(new VibeAgent { Name = "Idle", Instruction = "Do something." });
        var app = await vibes.SaveAppAsync(built.App);
        using var scope = provider.CreateScope();
        // allowUnfinished is true here, yet the run still fails because no model is configured.
        // The reason is stored on the agent.
        var run = await scope.ServiceProvider.GetRequiredService<IVibeAgentRunner>().RunAsync(app.Id, app.Agents[0].Id, null, true);
        Assert.False(run.Ok);
        var agent = Assert.Single((await vibes.GetAppAsync(app.Id))!.Agents);
        Assert.Equal(("error", "No model is set up for agents. Connect one in Settings."), (agent.LastRunStatus, agent.LastRunSummary));
    }

    /// <summary>The JSON Schema the request's prompt asks the answer to match; it must itself be valid JSON.</summary>
    private static JsonObject SchemaIn(JsonObject request)
    {
        // The prompt carries the schema on the single line after "JSON Schema:". The test takes
        // that line and requires it to parse as a JSON object.
        var prompt = (string)request["messages"]![0]!["content"]!;
        return Assert.IsType<JsonObject>(JsonNode.Parse(prompt.Split("JSON Schema:\n")[1].Split('\n')[0]));
    }

    private static string Completion(string content) => Message(new JsonObject { ["role"] = "assistant", ["content"] = content }, "stop");

    /// <summary>
    /// Tool arguments are sent as a JSON string, with content null and finish_reason "tool_calls",
    /// as chat completion replies carry them.
    /// </summary>
    private static string ToolCall(string id, string name, JsonObject arguments) => Message(new JsonObject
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

    /// <summary>
    /// Wraps one message in a completion envelope with a single choice and fixed token counts.
    /// </summary>
    private static string Message(JsonObject message, string finish) => new JsonObject
    {
        ["id"] = "chatcmpl-1",
        ["model"] = "m",
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["finish_reason"] = finish, ["message"] = message }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = 10, ["completion_tokens"] = 5 },
    }.ToJsonString();

    private sealed class NoKeys : ILlmApiKeyProvider
    {
        public Task<string?> GetApiKeyAsync(string providerName) => Task.FromResult<string?>(null);
        public Task<bool> HasApiKeyAsync(string providerName) => Task.FromResult(false);
    }

    /// <summary>An OpenAI-compatible chat endpoint on 127.0.0.1; each chat request is answered by the test's function.</summary>
    private sealed class ModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<JsonObject, string> _answer;

        public ModelServer(Func<JsonObject, string> answer)
        {
            _answer = answer;
            // Binding to port 0 makes the OS pick a free loopback port. The probe is then stopped
            // so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // BaseUrl ends in /v1, but the prefix is the root, so the listener accepts any path
            // the client appends.
            BaseUrl = $"http://127.0.0.1:{port}/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The loop runs unobserved in the background until the listener closes.
            _ = Task.Run(LoopAsync);
        }

        public string BaseUrl { get; }
        public ConcurrentQueue<JsonObject> Requests { get; } = new();

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // After Close, GetContextAsync throws, and returning here ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                // The loop handles one request at a time. A body that is not a JSON object is
                // recorded as an empty object.
                var body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
                // Requests is a concurrent queue because the loop adds to it while the test thread
                // reads it.
                Requests.Enqueue(body);
                var bytes = Encoding.UTF8.GetBytes(_answer(body));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                // No status code is set, so every reply goes out as 200.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
