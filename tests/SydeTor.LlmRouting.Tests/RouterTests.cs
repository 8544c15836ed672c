/*
 * Drives the router over real HTTP through FakeChatServer and checks each outgoing request along
 * with what comes back. The tests cover the shape of a chat request, usage records, fallback with
 * cooldown, failure categories, the order in which a route is resolved, typed JSON replies and
 * tool-use turns. Each test connects sources to a RoutingHost, pins function types to the provider
 * names AddSource returns, then compares the answers with the requests each server recorded.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;

namespace SydeTor.LlmRouting.Tests;

public sealed class RouterTests
{
    /// <summary>
    /// One pinned call should make exactly one HTTP request and one usage record.
    /// </summary>
    [Fact]
    public async Task Registered_router_sends_a_chat_request_to_the_pinned_provider_over_http_and_returns_its_answer()
    {
        using var server = new FakeChatServer(_ => (200, FakeChatServer.Completion("Hello from the listener")));
        using var host = new RoutingHost();
        var registry = host.Services.GetRequiredService<ILlmProviderRegistry>();
        // The five built-in providers must already be registered before any test source is added.
        Assert.All(["OpenAI", "Claude", "Gemini", "Ollama", "LMStudio"], name => Assert.True(registry.HasProvider(name), name));

        var provider = host.AddSource(server);
        await host.PinAsync("vibe-builder", provider, "m");
        // MaxTokens is passed to show options go along with the call; the assertions below check
        // only path, header and messages.
        var answer = await host.Router.GenerateResponseAsync("vibe-builder", "Say hello", new LlmRouterOptions { MaxTokens = 64 });

        Assert.Equal("Hello from the listener", answer);
        // Exactly one request is expected; it is unpacked into path, authorization header and JSON
        // body.
        var (path, authorization, body) = Assert.Single(server.Requests);
        Assert.Equal("/v1/chat/completions", path);
        // The source's API key must arrive as a Bearer authorization header.
        Assert.Equal("Bearer test-key", authorization);
        Assert.Equal("m", (string?)body["model"]);
        // The prompt becomes the content of the first chat message.
        Assert.Equal("Say hello", (string?)body["messages"]![0]!["content"]);
        var usage = Assert.Single(host.Usage.Records);
        // The usage record must name the pinned route, the token counts the reply reported, and
        // success.
        Assert.Equal((provider, "m", 11, 7, true), (usage.Provider, usage.Model, usage.InputTokens, usage.OutputTokens, usage.WasSuccessful));
        // The cost estimate is compared as an exact decimal.
        Assert.Equal(0.00018m, usage.EstimatedCost);
    }

    [Fact]
    public async Task Temporary_failure_falls_back_and_cools_the_primary_route_down()
    {
        // The primary model answers 503, which counts as a temporary failure; the backup succeeds.
        using var server = new FakeChatServer(body => (string?)body["model"] == "primary"
            ? (503, FakeChatServer.Error("overloaded"))
            : (200, FakeChatServer.Completion("from fallback")));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);
        await host.PinAsync("agent-chat", provider, "primary", provider, "backup");

        // The first call tries primary, gets 503, then falls back to backup.
        Assert.Equal("from fallback", await host.Router.GenerateResponseAsync("agent-chat", "one"));
        Assert.Equal("from fallback", await host.Router.GenerateResponseAsync("agent-chat", "two"));

        // The second call skips the cooling primary and goes straight to the fallback.
        Assert.Equal(["primary", "backup", "backup"], server.Requests.Select(r => (string?)r.Body["model"]));
        // The failed primary attempt also leaves a usage record, so three requests give three
        // records.
        Assert.Equal([false, true, true], host.Usage.Records.Select(r => r.WasSuccessful));
    }

    [Fact]
    public async Task Failures_surface_with_their_category_and_fallback_can_be_disabled()
    {
        // On the first server only the model "locked" fails, with 401.
        using var first = new FakeChatServer(body => (string?)body["model"] == "locked"
            ? (401, FakeChatServer.Error("invalid api key"))
            : (200, FakeChatServer.Completion("first ok")));
        // On the second server "busy" answers 429 and "broken" answers 400; any other model
        // succeeds.
        using var second = new FakeChatServer(body => (string?)body["model"] switch
        {
            "busy" => (429, FakeChatServer.Error("slow down")),
            "broken" => (400, FakeChatServer.Error("bad request")),
            _ => (200, FakeChatServer.Completion("second ok"))
        });
        using var host = new RoutingHost();
        // Naming the sources keeps the two servers apart as separate providers.
        var a = host.AddSource(first, "first");
        var b = host.AddSource(second, "second");

        // Both routes fail: the failover exception keeps each attempt's category.
        await host.PinAsync("summarization", a, "locked", b, "busy");
        // The primary fails with 401 and the fallback with 429, so the router throws a failover
        // exception.
        var failover = await Assert.ThrowsAsync<LlmFailoverException>(() => host.Router.GenerateResponseAsync("summarization", "x"));
        Assert.Equal(LlmFailureCategory.AuthInvalid, failover.PrimaryCategory);
        Assert.Equal(LlmFailureCategory.RateLimit, failover.FallbackCategory);
        // Each server saw exactly one request, one attempt per route.
        Assert.Equal((1, 1), (first.Requests.Count, second.Requests.Count));

        // An authentication failure blocks the whole provider, so its other models are skipped.
        await host.PinAsync("classification", a, "fine", b, "fine");
        // The primary route is on the provider that just failed authentication, so the answer
        // comes from the second server.
        Assert.Equal("second ok", await host.Router.GenerateResponseAsync("classification", "x"));
        // The first server's request count is still one, so its model "fine" was never requested.
        Assert.Single(first.Requests);

        // With fallback disabled only the primary is tried, and its own category is thrown.
        await host.PinAsync("review", b, "broken", b, "fine");
        // A 400 on the primary is thrown as a provider HTTP exception, because fallback is
        // disabled.
        var single = await Assert.ThrowsAsync<LlmProviderHttpException>(() =>
            host.Router.GenerateResponseAsync("review", "x", new LlmRouterOptions { DisableFallback = true }));
        Assert.Equal(LlmFailureCategory.InvalidRequest, single.Category);
        // The last request the second server saw was "broken"; the backup "fine" was not sent.
        Assert.Equal("broken", (string?)second.Requests.Last().Body["model"]);
        // Three requests in all: busy, fine for classification, then broken.
        Assert.Equal(3, second.Requests.Count);
    }

    [Fact]
    public async Task Route_resolution_uses_override_then_preference_then_settings_default_and_blocks_without_any()
    {
        using var server = new FakeChatServer(body => (200, FakeChatServer.Completion("answer from " + (string?)body["model"])));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);

        // With no pin, no override and no provider default, selection is blocked.
        await Assert.ThrowsAsync<LlmRouteSelectionBlockedException>(() => host.Router.GenerateResponseAsync("vibe-data-chat", "x"));

        // Saving a default model on the provider settings is enough to give the function type a
        // route.
        var save = await host.Settings.SaveProviderAsync(new LlmProviderSettings { ProviderName = provider, DefaultModel = "default-model" });
        Assert.True(save.Success, save.Error);
        Assert.Equal("answer from default-model", await host.Router.GenerateResponseAsync("vibe-data-chat", "x"));

        // A pin takes precedence over the provider's default model.
        await host.PinAsync("vibe-data-chat", provider, "pinned");
        Assert.Equal("answer from pinned", await host.Router.GenerateResponseAsync("vibe-data-chat", "x"));

        // A per-call override takes precedence over the pin.
        var overridden = new LlmRouterOptions { OverrideProvider = provider, OverrideModel = "explicit" };
        Assert.Equal("answer from explicit", await host.Router.GenerateResponseAsync("vibe-data-chat", "x", overridden));

        // An override naming an unknown provider fails with its own exception instead of using the
        // pin.
        await Assert.ThrowsAsync<LlmModelRequestUnavailableException>(() => host.Router.GenerateResponseAsync("vibe-data-chat", "x",
            new LlmRouterOptions { OverrideProvider = "Nowhere", OverrideModel = "m" }));
    }

    private sealed record Verdict(string Outcome, int Score);

    [Fact]
    public async Task Typed_response_asks_for_json_and_reads_it_out_of_a_fenced_reply()
    {
        // The JSON sits inside a fenced json block after some prose, so the parser must find it
        // there.
        using var server = new FakeChatServer(_ => (200, FakeChatServer.Completion("Here it is:\n```json\n{\"outcome\":\"pass\",\"score\":3}\n```")));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);
        await host.PinAsync("mission-criterion", provider, "m");

        var verdict = await host.Router.GenerateResponseAsync<Verdict>("mission-criterion", "judge");

        Assert.Equal(new Verdict("pass", 3), verdict);
        // A typed call asks the server for a JSON object through response_format.
        Assert.Equal("json_object", (string?)Assert.Single(server.Requests).Body["response_format"]!["type"]);
    }

    [Fact]
    public async Task Tool_use_turn_sends_the_tools_and_returns_the_model_tool_call()
    {
        // The reply is a chat completion whose choice stops for tool calls; the tool arguments
        // arrive as a JSON string.
        using var server = new FakeChatServer(_ => (200, new JsonObject
        {
            ["id"] = "r1",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["finish_reason"] = "tool_calls",
                ["message"] = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = null,
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "call-1",
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = "lookup", ["arguments"] = "{\"city\":\"Oslo\"}" }
                    })
                }
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = 20, ["completion_tokens"] = 5 }
        }.ToJsonString()));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);
        await host.PinAsync("agent-chat", provider, "m");
        // One system prompt, one user message and one tool, enough to check how each is sent.
        var request = new ChatToolUseRequest
        {
            SystemPrompt = "You help.",
            Messages = [ChatMessage.Text(ChatRole.User, "Weather in Oslo?")],
            Tools = [new ChatToolDefinition("lookup", "Looks up weather", new JsonObject { ["type"] = "object" })]
        };

        var response = await host.Router.ChatWithToolsAsync("agent-chat", request);

        Assert.True(response.Success, response.Error);
        // A finish_reason of tool_calls maps to ChatStopReason.ToolUse.
        Assert.Equal(ChatStopReason.ToolUse, response.StopReason);
        var call = Assert.Single(response.ToolCalls);
        // The arguments string is parsed into the Input object, so the city field can be read
        // directly.
        Assert.Equal(("call-1", "lookup", "Oslo"), (call.Id, call.Name, (string?)call.Input["city"]));
        // Usage reads prompt_tokens, 20 here, as input tokens.
        Assert.Equal(20, response.Usage!.InputTokens);
        var sent = Assert.Single(server.Requests).Body;
        Assert.Equal("m", (string?)sent["model"]);
        // The system prompt goes first in the messages list, with role system.
        Assert.Equal("system", (string?)sent["messages"]![0]!["role"]);
        // Each tool definition is sent as a function entry named after the tool.
        Assert.Equal("lookup", (string?)sent["tools"]![0]!["function"]!["name"]);
    }
}
