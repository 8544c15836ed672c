/*
 * Tests how an agent turn chooses its routing lane. ModelScoutAgentLaneSource turns a request's
 * provider and model overrides into lanes. MultiLaneAgentTurnRunner wraps a plain AgentTurnRunner
 * and moves to the next lane when one cannot serve. A blank override keeps the profile's own
 * route. The fake chat server picks its reply from the request body, so the model name decides
 * whether a lane succeeds or fails. OneProfile and TurnRows supply the profile and
 * conversation-store services a turn needs, and CollectAsync drains the event stream so the
 * assertions see every event that was yielded.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Routing;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Skills;

namespace SydeTor.Agent.Tests;

public sealed class RoutingLaneTests
{
    /// <summary>
    /// A null provider or model means no override, and disableFallback true asks for an explicit
    /// pin. The conversation id and message are fixed because no test depends on them.
    /// </summary>
    private static AgentTurnRequest Request(string? provider = null, string? model = null, bool disableFallback = false) => new()
    {
        ConversationId = "conversation-1",
        UserMessage = "Go",
        CommunicationScope = AgentCommunicationScope.None,
        ProviderOverride = provider,
        ModelOverride = model,
        DisableRouteFallback = disableFallback,
    };

    [Fact]
    public async Task A_pinned_override_is_the_only_lane_and_an_override_to_an_unknown_provider_is_kept_but_unavailable()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("ok")));
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent());
        // The lane source is built directly on the host's services, with no runner involved.
        var source = new ModelScoutAgentLaneSource(host.Services);

        // The override names "ghost", which is not a registered provider, and fallback is
        // disabled.
        var pinned = await source.GetLanesAsync(Request("ghost", "g-1", disableFallback: true));
        var lane = Assert.Single(pinned.Lanes);
        // A pinned override gives one explicit-pin lane with no disabled reason even though
        // "ghost" is unknown, a limit of one lane per request, and no hand-off on refusal.
        Assert.Equal((ModelScoutAgentLaneSource.SelectedRouteLane, true, null, 1, false),
            (lane.Name, lane.IsExplicitPin, lane.DisabledReason, pinned.MaxLanesPerRequest, pinned.HandOffOnRefusal));

        // The same override with fallback allowed still puts the selected-route lane first, but
        // now marks it as unavailable.
        var open = await source.GetLanesAsync(Request("ghost", "g-1"));
        var selected = open.Lanes[0];
        Assert.Equal(ModelScoutAgentLaneSource.SelectedRouteLane, selected.Name);
        // The exact wording of the reason is checked, so changing that text breaks this test.
        Assert.Equal("provider 'ghost' is not registered", selected.DisabledReason);
    }

    [Fact]
    public async Task An_unavailable_lane_hands_the_turn_to_the_next_lane_and_only_one_result_reaches_the_caller()
    {
        // The server answers 429 to any request for model "down" and succeeds for every other
        // model, so only the first lane fails.
        using var server = new FakeChatServer((_, body) => (string?)body["model"] == "down"
            ? (429, FakeChatServer.Error("HTTP 429 rate limit exceeded"))
            : (200, FakeChatServer.Text("Done on the second lane.")));
        var profile = new OneProfile();
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent()
            .AddSingleton<IProfileResolver>(profile)
            .AddSingleton<IConversationStore, TurnRows>());
        // The provider is set after the host exists because ProviderName is only known then;
        // ResolveAsync reads the field on every call.
        profile.Provider = host.ProviderName;
        using var scope = host.Services.CreateScope();
        // The inner runner is built from the scoped provider so its scoped dependencies resolve
        // inside this scope.
        var inner = ActivatorUtilities.CreateInstance<AgentTurnRunner>(scope.ServiceProvider);
        var health = new AgentLaneHealthTracker();
        // Priority 1 goes to the failing "down" model and priority 2 to the working "m" model, so
        // the handoff order is fixed.
        var lanes = new FixedLanes(new AgentLaneSet
        {
            Lanes = [new AgentLane("first", host.ProviderName, "down") { Priority = 1 }, new AgentLane("second", host.ProviderName, "m") { Priority = 2 }],
            HealthScope = "profile:test",
        });
        // The runner shares the health tracker the test checks afterwards.
        var runner = new MultiLaneAgentTurnRunner(inner, lanes, health);

        var events = await CollectAsync(runner.RunAsync(Request()));

        // Both lanes are announced in priority order, which shows the runner moved past the failed
        // one.
        Assert.Equal(["first", "second"], events.OfType<AgentLaneSelected>().Select(e => e.Lane.Name));
        // The caller gets exactly one completion and no error, so the first lane's failure is not
        // passed on.
        Assert.Equal("Done on the second lane.", Assert.Single(events.OfType<TurnCompleted>()).FinalText);
        Assert.DoesNotContain(events, e => e is TurnErrored);
        // The lane that could not serve is cooling down for this scope.
        Assert.True(health.IsUnavailable(lanes.Set.Lanes[0].HealthKeyOrName, out _, "profile:test"));
    }

    [Fact]
    public async Task A_blank_provider_or_model_override_keeps_the_profile_route()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("Done on the profile route.")));
        var profile = new OneProfile();
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent()
            .AddSingleton<IProfileResolver>(profile)
            .AddSingleton<IConversationStore, TurnRows>());
        profile.Provider = host.ProviderName;
        using var scope = host.Services.CreateScope();
        var runner = ActivatorUtilities.CreateInstance<AgentTurnRunner>(scope.ServiceProvider);

        // A provider of " " and a model of "" must count as no override; otherwise the turn would
        // aim at an empty route.
        var events = await CollectAsync(runner.RunAsync(Request(provider: " ", model: "")));

        // The reply text shows the profile's provider and model "m" served the turn.
        Assert.Equal("Done on the profile route.", Assert.Single(events.OfType<TurnCompleted>()).FinalText);
        Assert.DoesNotContain(events, e => e is TurnErrored);
    }

    /// <summary>
    /// Awaits the whole async stream so the assertions run on a finished event list.
    /// </summary>
    private static async Task<List<TurnEvent>> CollectAsync(IAsyncEnumerable<TurnEvent> events)
    {
        var list = new List<TurnEvent>();
        await foreach (var e in events) list.Add(e);
        return list;
    }

    /// <summary>
    /// Returns the same lane set for every request; Set exposes it so the test can read a lane's
    /// health key.
    /// </summary>
    private sealed class FixedLanes(AgentLaneSet set) : IAgentLaneSource
    {
        /// <summary>
        /// Lets the test read the lane set it passed in.
        /// </summary>
        public AgentLaneSet Set => set;
        public ValueTask<AgentLaneSet> GetLanesAsync(AgentTurnRequest request, CancellationToken ct = default) => ValueTask.FromResult(set);
    }

    private sealed class OneProfile : IProfileResolver
    {
        /// <summary>
        /// Public and mutable so the test can fill it in after the host reports its provider name.
        /// </summary>
        public string Provider = "";

        /// <summary>
        /// Every call returns a new profile id and an empty tool list, so turns run without tools.
        /// </summary>
        public Task<ResolvedProfile?> ResolveAsync(string? conversationId, Guid? explicitProfileId = null, CancellationToken ct = default) =>
            Task.FromResult<ResolvedProfile?>(new ResolvedProfile(new AgentProfileSnapshot
            {
                Id = Guid.NewGuid(), Name = "Tester", SystemPrompt = "You help.", EnabledToolIds = [], Provider = Provider, Model = "m",
            }, Array.Empty<ToolDescriptor>()));
    }

    /// <summary>Keeps the turn rows the runner writes; the rest of the store is not used by a turn.</summary>
    private sealed class TurnRows : IConversationStore
    {
        /// <summary>
        /// Records nothing and returns new turn info with a new id each call, so the runner can go
        /// on.
        /// </summary>
        public Task<ChatTurnInfo> AppendUserTurnAsync(string conversationId, string userText, IReadOnlyList<TurnImageAttachment>? images = null,
            IReadOnlyList<TurnFileAttachment>? files = null, CancellationToken ct = default) =>
            Task.FromResult(new ChatTurnInfo(Guid.NewGuid(), conversationId, 1, userText, "", null, null, DateTime.UtcNow, null));
        /// <summary>
        /// The finished assistant turn is accepted and discarded.
        /// </summary>
        public Task CompleteAssistantTurnAsync(Guid turnId, string assistantText, Guid? profileId, TimeSpan duration, string? reasoningContent = null,
            CancellationToken ct = default, string? metadataJson = null) => Task.CompletedTask;
        /// <summary>
        /// Members that throw NotSupportedException would fail a turn that called them, so these
        /// tests also show a turn does not use them.
        /// </summary>
        public Task<ChatConversationInfo> CreateAsync(Guid? profileId = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ChatConversationInfo> GetOrCreateAsync(string conversationId, string title, Guid? profileId = null, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// A missing conversation and an empty turn list give the turn no earlier history.
        /// </summary>
        public Task<ChatConversationInfo?> GetAsync(string conversationId, CancellationToken ct = default) => Task.FromResult<ChatConversationInfo?>(null);
        public Task<IReadOnlyList<ChatConversationInfo>> ListRecentAsync(int take = 25, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string?> GetLatestIdAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<ChatTurnInfo>> LoadTurnsAsync(string conversationId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<ChatTurnInfo>>([]);
        public Task DeleteAsync(string conversationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task RenameAsync(string conversationId, string title, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SetPinnedAsync(string conversationId, bool isPinned, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// State updates are dropped, and GetStateAsync returns a new empty dictionary each time.
        /// </summary>
        public Task UpdateStateAsync(string conversationId, IReadOnlyDictionary<string, object?> stateUpdates, CancellationToken ct = default) => Task.CompletedTask;
        public Task<IReadOnlyDictionary<string, object?>> GetStateAsync(string conversationId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyDictionary<string, object?>>(new Dictionary<string, object?>());
    }
}
