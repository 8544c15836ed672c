/*
 * Tests wire the agent through its dependency-injection registrations against a fake chat server.
 * The first drives a tool turn: the fake returns a tool call, the registered echo tool runs, and
 * the result is sent back to the model for the final text. It checks the events, the transcript
 * and the second request. The second runs a durable session turn and reads its stored record back
 * from the event store.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.LlmRouting;
using SydeTor.Skills;

namespace SydeTor.Agent.Tests;

public sealed class AgentRegistrationTests
{
    [Fact]
    public async Task AddSydeTorAgent_runs_a_tool_turn_through_the_router()
    {
        // Replies by request index: the first call returns a call to "echo" with text "hello", and
        // every later call returns plain text.
        using var server = new FakeChatServer((index, _) => index == 0
            ? (200, FakeChatServer.ToolCall("call-1", "echo", new JsonObject { ["text"] = "hello" }))
            : (200, FakeChatServer.Text("The tool said HELLO.")));
        // The permission broker asks the skills part for consent, so a host adds both.
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent());
        var seen = new List<string>();
        var catalog = host.Services.GetRequiredService<ICapabilityCatalog>();
        // The echo tool passes each input it gets to seen.Add, so the test can check what the tool
        // received.
        catalog.Register(TestTools.Echo(seen.Add));
        using var scope = host.Services.CreateScope();
        // The engine is resolved from a scope, while the catalog above comes from the root
        // provider.
        var engine = scope.ServiceProvider.GetRequiredService<IToolUseAgentEngine>();
        var session = host.Session(catalog.All());

        var events = await TestTools.CollectAsync(engine.RunAsync(session, "Echo hello"));

        Assert.Equal(["hello"], seen);
        var completed = Assert.Single(events.OfType<ToolCallCompletedEvent>());
        Assert.False(completed.IsError);
        // The tool turn completed once without error, and its result text contains "HELLO".
        Assert.Contains("HELLO", completed.Result);
        Assert.Equal("The tool said HELLO.", Assert.IsType<FinishedEvent>(events[^1]).FinalText);
        // The turn's messages are appended to the session transcript in order.
        Assert.Equal([ChatRole.User, ChatRole.Assistant, ChatRole.Tool, ChatRole.Assistant], session.Transcript.Select(m => m.Role));
        // The second model call carries the tool result back to the model.
        var second = server.Requests.ElementAt(1);
        Assert.Contains(second["messages"]!.AsArray(), m => (string?)m!["role"] == "tool" && ((string?)m["content"] ?? "").Contains("HELLO"));
    }

    [Fact]
    public async Task AddDurableAgentSessions_persists_the_turn_events_of_one_run()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("Hi there.")));
        // Only the durable session registrations are added here, with no skills.
        using var host = new AgentHost(server, services => services.AddDurableAgentSessions());
        using var scope = host.Services.CreateScope();
        var runner = scope.ServiceProvider.GetRequiredService<IDurableAgentSessionRunner>();
        var session = host.Session([]);
        // The turn is created from the session's conversation id; its thread, turn and stream ids
        // are used to find the stored record.
        var turn = DurableAgentSessionTurn.Create(session.ConversationId);

        var events = await TestTools.CollectAsync(runner.RunAsync(session, "Hello", turn));

        Assert.IsType<FinishedEvent>(events[^1]);
        var stored = await host.Services.GetRequiredService<IAgentThreadEventStore>().GetTurnAsync(turn.ThreadId, turn.TurnId);
        Assert.Equal(AgentThreadTurnStatus.Completed, stored.Status);
        // The stored turn keeps the stream turn id it was started with.
        Assert.Equal(turn.StreamTurnId, stored.StreamTurnId);
    }
}
