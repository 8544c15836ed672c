using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using Microsoft.Extensions.Hosting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Tests;

public sealed class AgentRegistrationTests
{
    [Fact]
    public async Task AddSydeTorAgent_runs_a_tool_turn_through_the_router()
    {
        using var server = new FakeChatServer((index, _) => index == 0
            ? (200, FakeChatServer.ToolCall("call-1", "echo", new JsonObject { ["text"] = "hello" }))
            : (200, FakeChatServer.Text("The tool said HELLO.")));
        using var host = new AgentHost(server, services => services.AddSydeTorAgent());
        var seen = new List<string>();
        var catalog = host.Services.GetRequiredService<ICapabilityCatalog>();
        catalog.Register(TestTools.Echo(seen.Add));
        using var scope = host.Services.CreateScope();
        var engine = scope.ServiceProvider.GetRequiredService<IToolUseAgentEngine>();
        var session = host.Session(catalog.All());

        var events = await TestTools.CollectAsync(engine.RunAsync(session, "Echo hello"));

        Assert.Equal(["hello"], seen);
        var completed = Assert.Single(events.OfType<ToolCallCompletedEvent>());
        Assert.False(completed.IsError);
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
        using var host = new AgentHost(server, services => services.AddDurableAgentSessions());
        using var scope = host.Services.CreateScope();
        var runner = scope.ServiceProvider.GetRequiredService<IDurableAgentSessionRunner>();
        var session = host.Session([]);
        var turn = DurableAgentSessionTurn.Create(session.ConversationId);

        var events = await TestTools.CollectAsync(runner.RunAsync(session, "Hello", turn));

        Assert.IsType<FinishedEvent>(events[^1]);
        var stored = await host.Services.GetRequiredService<IAgentThreadEventStore>().GetTurnAsync(turn.ThreadId, turn.TurnId);
        Assert.Equal(AgentThreadTurnStatus.Completed, stored.Status);
        Assert.Equal(turn.StreamTurnId, stored.StreamTurnId);
    }

    [Fact]
    public async Task AddModelScoutChatTools_registers_the_scout_tools_and_status_reports_the_pinned_route()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("unused")));
        using var host = new AgentHost(server, services =>
        {
            services.AddSydeTorModelScout<NoCandidates>();
            services.AddSingleton<IRoutingPolicyStore, FixedPolicyStore>();
            services.AddSingleton<ILlmRoutingAuditStore, EmptyAuditStore>();
            services.AddSingleton<ICapabilityCatalog, InMemoryCapabilityCatalog>();
            services.AddModelScoutChatTools();
        });
        await host.Services.GetRequiredService<ILlmSettingsProvider>().SetFunctionPreferenceAsync(new LlmFunctionPreference
        {
            FunctionType = "agent-chat",
            PreferredProvider = host.ProviderName,
            PreferredModel = "m",
        });

        foreach (var hosted in host.Services.GetServices<IHostedService>())
            await hosted.StartAsync(CancellationToken.None);
        var status = host.Services.GetRequiredService<ICapabilityCatalog>().Get("model-scout.status");
        Assert.NotNull(status);
        var result = Assert.IsType<CoreScoutStatusResult>(await status.Invoke(new CoreScoutStatusRequest(), CancellationToken.None));

        Assert.False(result.HostControlsAvailable);
        Assert.Contains(result.Routes, route => route.FunctionType == "agent-chat" && route.Provider == host.ProviderName && route.Model == "m");
        Assert.Contains(result.Routes, route => route.FunctionType == "text-embedding" && route.FixedCompatibilityPin);
    }

    private sealed class NoCandidates : IModelScoutCandidateSource
    {
        public Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<ModelScoutCandidate>>([]);
    }

    private sealed class FixedPolicyStore : IRoutingPolicyStore
    {
        public Task<RoutingPolicy> GetAsync(CancellationToken ct = default) => Task.FromResult(RoutingPolicy.Default);
        public Task SetAsync(RoutingPolicy policy, CancellationToken ct = default) => Task.CompletedTask;
        public Task<RoutingPolicySnapshot> GetSnapshotAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<RoutingPolicyConditionalWriteResult> TrySetAsync(RoutingPolicy policy, RoutingPolicySnapshot expected, string mutationRevision, CancellationToken ct = default)
            => throw new NotSupportedException();
    }

    private sealed class EmptyAuditStore : ILlmRoutingAuditStore
    {
        public Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default) => Task.CompletedTask;
        public Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(LlmRoutingAuditQuery query, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<LlmRoutingAuditEntry>>([]);
    }
}
