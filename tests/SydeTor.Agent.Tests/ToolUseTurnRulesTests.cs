/*
 * Runs the tool-use agent engine end to end against a fake chat server, and each test checks one
 * turn rule: request-size compaction, mission dispatch refusal and fencing, durable scheduling,
 * repair-authority tool filtering, tool discovery, or adaptive routing. Each test builds a host
 * and shapes an AgentSession through Session. It then runs the session with RunAsync and asserts
 * on the collected events and on the requests the server recorded, in order. Calls builds a canned
 * response that carries several tool calls. The private fakes at the end stand in for the budget
 * ledger, checkpoint coordinator, journal protector and adaptive coordinator, and
 * UpgradingCoordinator records every callback so a test can check what the engine reported and in
 * what order.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.LlmRouting.Models;
using SydeTor.Skills;

namespace SydeTor.Agent.Tests;

/// <summary>The turn state rules the engine's loop runs on: context budget, dispatch authorization, scheduling, adaptive routing.</summary>
public sealed class ToolUseTurnRulesTests
{
    /// <summary>
    /// Starts from the host's default session for the given tools and overrides only the turn state
    /// a test names. profile is a transform over the basis profile, so a test can change one
    /// setting with a record `with`. When repair is omitted, RepairAuthority is left null.
    /// </summary>
    private static AgentSession Session(AgentHost host, IReadOnlyList<ToolDescriptor> tools, Func<AgentProfileSnapshot, AgentProfileSnapshot>? profile = null,
        CurrentTurnContext? turnContext = null, List<ChatMessage>? transcript = null, AgentRepairAuthority? repair = null, bool userAuthorized = false,
        AdaptiveAgentContext? adaptive = null, WorkingContextState? workingContext = null, bool disableFallback = false)
    {
        // Only the conversation id, turn id and profile are taken from the basis session; its
        // transcript and other fields are replaced below.
        var basis = host.Session(tools);
        return new AgentSession
        {
            ConversationId = basis.ConversationId,
            TurnId = basis.TurnId,
            Profile = profile is null ? basis.Profile : profile(basis.Profile),
            Transcript = transcript ?? [],
            Tools = tools,
            TurnContext = turnContext,
            RepairAuthority = repair!,
            UserRequestAuthorized = userAuthorized,
            AdaptiveReasoning = adaptive,
            WorkingContext = workingContext,
            DisableRouteFallback = disableFallback,
        };
    }

    /// <summary>
    /// Tests call this several times on one host, and the new DI scope gives each run its own
    /// scoped services, including the engine instance.
    /// </summary>
    private static async Task<List<AgentChatEvent>> RunAsync(AgentHost host, AgentSession session)
    {
        using var scope = host.Services.CreateScope();
        // "Go" is the user message of the turn; the engine's event stream is gathered into a list
        // for the assertions.
        return await TestTools.CollectAsync(scope.ServiceProvider.GetRequiredService<IToolUseAgentEngine>().RunAsync(session, "Go"));
    }

    /// <summary>
    /// Builds a chat-completions body that finishes with tool_calls and holds one echo call per
    /// (Id, Text) pair. For example, Calls(("a", "first")) yields one call with id "a" and the
    /// arguments {"text":"first"}.
    /// </summary>
    private static string Calls(params (string Id, string Text)[] calls) => new JsonObject
    {
        ["id"] = "chatcmpl-2",
        ["model"] = "m",
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["finish_reason"] = "tool_calls",
            ["message"] = new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = null,
                ["tool_calls"] = new JsonArray(calls.Select(call => (JsonNode)new JsonObject
                {
                    // The arguments are serialized to a JSON string rather than nested as an
                    // object, because the tool_calls format carries them as a string field.
                    ["id"] = call.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = "echo", ["arguments"] = new JsonObject { ["text"] = call.Text }.ToJsonString() },
                }).ToArray()),
            },
        }),
    }.ToJsonString();

    /// <summary>
    /// Twenty messages of about 3,000 characters each come to roughly 60,000 characters, far over
    /// the 20,000-byte limit, so compaction has to run before the first request goes out.
    /// </summary>
    [Fact]
    public async Task A_request_over_the_byte_limit_is_compacted_and_the_current_turn_is_sent_verbatim()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("Done.")));
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent());
        // The roles alternate user and assistant, starting with user at index 0.
        var history = Enumerable.Range(0, 20)
            .Select(i => ChatMessage.Text(i % 2 == 0 ? ChatRole.User : ChatRole.Assistant, $"message {i} " + new string('x', 3_000)))
            .ToList();
        var session = Session(host, [TestTools.Echo()], p => p with { MaxRequestBytes = 20_000 }, transcript: history);

        var events = await RunAsync(host, session);

        // Exactly one compaction starts, and its reason must be the preflight size check rather
        // than a provider rejection.
        Assert.Equal(WorkingContextCompactionReason.PreflightSizeLimit, Assert.Single(events.OfType<WorkingContextCompactionStartedEvent>()).Reason);
        var completed = Assert.Single(events.OfType<WorkingContextCompactionCompletedEvent>());
        Assert.True(completed.Applied);
        Assert.True(completed.CompactedCharacters < completed.OriginalCharacters);
        // The server answered with text, so there is exactly one request. System messages are
        // filtered out so that sent[0] is the first conversation message.
        var sent = Assert.Single(server.Requests)["messages"]!.AsArray().Where(m => (string?)m!["role"] != "system").ToList();
        // The leading message must be the checkpoint summary that replaced the older history.
        Assert.StartsWith(SemanticWorkingContextCompactor.CheckpointHeading, (string?)sent[0]!["content"]);
        // The current user turn must arrive last and unaltered.
        Assert.Equal("Go", (string?)sent[^1]!["content"]);
        Assert.True(sent.Count < history.Count);
        // Only the provider transcript is compacted; the session keeps the whole history.
        Assert.Equal(20 + 2, session.Transcript.Count);
        Assert.IsType<FinishedEvent>(events[^1]);
    }

    [Fact]
    public async Task A_call_the_mission_refuses_or_cannot_fence_is_answered_without_running()
    {
        // Even-indexed requests get an echo call and odd ones get text. The server's index keeps
        // counting across the four runs below, so every run sees a call first and then "ok"
        // (requests 0/1, 2/3, 4/5, 6/7).
        using var server = new FakeChatServer((index, _) => index % 2 == 0
            ? (200, FakeChatServer.ToolCall("c" + index, "echo", new JsonObject { ["text"] = "hi" }))
            : (200, FakeChatServer.Text("ok")));
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent());
        var ran = new List<string>();
        // ran collects each real echo execution; the first three scenarios must leave it empty.
        var tool = TestTools.Echo(ran.Add);
        // The shared base context is varied with `with` for each scenario.
        var context = new CurrentTurnContext("conversation-1", Guid.NewGuid(), Guid.NewGuid());

        // The mission's dispatch check refuses the call by naming a reason.
        var refused = await RunAsync(host, Session(host, [tool], turnContext: context with
        {
            ValidateMissionToolDispatchAsync = (name, arguments, _) => Task.FromResult<string>(name == "echo" ? "Echo is outside this mission." : null!),
        }));
        // A non-null string from the dispatch check becomes the tool result, marked as an error
        // and never dispatched; a null result lets the call through.
        var refusal = Assert.Single(refused.OfType<ToolCallCompletedEvent>());
        Assert.Equal((true, false, "Echo is outside this mission."), (refusal.IsError, refusal.WasDispatched, refusal.Result));

        // A configured mission budget needs durable scheduling, which this host has not got.
        var ledger = new MissionBudgetExecutionContext(new OpenLedger(), Guid.NewGuid(), "mission-1", "budget-1");
        // Declared outside the using block so the events can still be read after the budget scope
        // is disposed.
        List<AgentChatEvent> budgeted;
        // The ledger is ambient only inside this using, so the run has to happen within it for the
        // engine to see a mission budget.
        using (MissionBudgetExecutionScope.Enter(ledger))
            budgeted = await RunAsync(host, Session(host, [tool], turnContext: context));
        Assert.Contains("requires durable tool scheduling", Assert.Single(budgeted.OfType<ToolCallCompletedEvent>()).Result);

        // A mission call without the host's execution fence does not run.
        var unfenced = await RunAsync(host, Session(host, [tool], turnContext: context with { MissionObjectiveId = Guid.NewGuid() }));
        // Setting MissionObjectiveId without ValidateMissionExecution is the unfenced case.
        var unfencedCall = Assert.Single(unfenced.OfType<ToolCallCompletedEvent>());
        Assert.False(unfencedCall.WasDispatched);
        Assert.Contains("execution fence", unfencedCall.Result);
        // None of the refused, budgeted or unfenced calls reached the tool.
        Assert.Empty(ran);

        // With the fence it runs once the fence passed, under the tool's mission boundary.
        var accessor = host.Services.GetRequiredService<ICurrentTurnContextAccessor>();
        // Counts the calls to ValidateMissionExecution.
        var fenced = 0;
        // Captures, from inside the tool, what the turn context reports about the mission
        // boundary. It stays null if the tool never runs.
        bool? bounded = null;
        // Setting EnforcesMissionResourceBoundary on the descriptor marks the tool as one that
        // honours the mission boundary. The tool reads the accessor at execution time, so it sees
        // the context the engine set for that call.
        var boundedTool = ToolDescriptor.Create<EchoInput, EchoOutput>("echo", "tests", "Echoes.", ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            (input, _) =>
            {
                bounded = accessor.Current?.MissionInvocationIsBounded;
                return Task.FromResult(new EchoOutput(input.Text));
            }) with { EnforcesMissionResourceBoundary = true };
        var fencedRun = await RunAsync(host, Session(host, [boundedTool], turnContext: context with
        {
            MissionObjectiveId = Guid.NewGuid(),
            ValidateMissionExecution = _ => { fenced++; return Task.CompletedTask; },
        }));
        Assert.True(Assert.Single(fencedRun.OfType<ToolCallCompletedEvent>()).WasDispatched);
        // The fence was checked exactly once, and the tool ran with a bounded invocation.
        Assert.Equal((1, true), (fenced, bounded));
    }

    [Fact]
    public async Task With_a_scheduler_calls_run_through_the_durable_journal_and_a_refused_call_is_not_run()
    {
        // The first response carries two calls, a and b, in a single message; all later requests
        // get text.
        using var server = new FakeChatServer((index, _) => index == 0
            ? (200, Calls(("a", "first"), ("b", "second")))
            : (200, FakeChatServer.Text("ok")));
        // A unique temp directory per run keeps the journals of separate runs apart; the finally
        // block removes it.
        var journal = Path.Combine(Path.GetTempPath(), "sydetor-journal-" + Guid.NewGuid().ToString("N"));
        // Registering a scheduler factory puts calls through the file journal. Every key maps to
        // the same directory, and the protector stores entries as plain text.
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent()
            .AddSingleton<IToolSchedulerFactory>(new FileToolSchedulerFactory(_ => journal, new PlainJournalProtector())));
        try
        {
            var ran = new List<string>();
            // The dispatch check refuses any call whose argument JSON contains "second", which
            // here is call b only.
            var session = Session(host, [TestTools.Echo(ran.Add)], turnContext: new CurrentTurnContext("conversation-1", Guid.NewGuid(), Guid.NewGuid())
            {
                ValidateMissionToolDispatchAsync = (_, arguments, _) => Task.FromResult<string>(arguments.Contains("second") ? "Not this one." : null!),
            });

            var events = await RunAsync(host, session);

            // Only call a executed.
            Assert.Equal(["first"], ran);
            var completed = events.OfType<ToolCallCompletedEvent>().ToDictionary(e => e.Id);
            Assert.Equal((false, true), (completed["a"].IsError, completed["a"].WasDispatched));
            Assert.Equal((true, false, "Not this one."), (completed["b"].IsError, completed["b"].WasDispatched, completed["b"].Result));
            // Running through the scheduler left journal files on disk.
            Assert.NotEmpty(Directory.EnumerateFiles(journal, "*", SearchOption.AllDirectories));
            // Each tool use in the session transcript has a matching result, including refused
            // call b.
            Assert.Empty(TranscriptToolResultRepair.FindUnresolvedToolUses(session.Transcript));
        }
        finally
        {
            // Runs even when an assertion fails, so no journal directory is left behind.
            if (Directory.Exists(journal)) Directory.Delete(journal, recursive: true);
        }
    }

    [Fact]
    public async Task Under_a_repair_authority_only_reading_tools_are_offered_unless_the_user_asked()
    {
        // Every request gets text, so each run below sends exactly one request, in the order the
        // runs happen.
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("ok")));
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent());
        // A tool that writes locally is the kind withheld under repair.
        var writer = ToolDescriptor.Create<EchoInput, EchoOutput>("write_note", "tests", "Writes a note.", ToolCostClass.Cheap, ToolSideEffect.WritesLocal,
            (input, _) => Task.FromResult(new EchoOutput(input.Text)));
        var repair = new AgentRepairAuthority("repair-1");

        // The first run is under repair without user authorization; the second adds it.
        await RunAsync(host, Session(host, [TestTools.Echo(), writer], repair: repair));
        await RunAsync(host, Session(host, [TestTools.Echo(), writer], repair: repair, userAuthorized: true));

        var offered = server.Requests.Select(r => r["tools"]!.AsArray().Select(t => (string)t!["function"]!["name"]!).ToArray()).ToList();
        // Under repair without authorization, only the read-only echo is offered.
        Assert.Equal(["echo"], offered[0]);
        // With user authorization, the writing tool is offered as well.
        Assert.Equal(["echo", "write_note"], offered[1]);
    }

    [Fact]
    public async Task A_tool_a_search_found_is_offered_from_the_next_request_on()
    {
        // The first request triggers a find_tools call, and the second request shows what is
        // offered afterwards.
        using var server = new FakeChatServer((index, _) => index == 0
            ? (200, FakeChatServer.ToolCall("s1", "find_tools", new JsonObject { ["text"] = "notes" }))
            : (200, FakeChatServer.Text("ok")));
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent());
        // The search names write_note, which is discoverable, and not_known, which matches no
        // descriptor and must not appear.
        var search = ToolDescriptor.Create<EchoInput, JsonObject>("find_tools", "tests", "Finds tools.", ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            (_, _) => Task.FromResult(new JsonObject { ["matches"] = new JsonArray(new JsonObject { ["toolId"] = "write_note" }, new JsonObject { ["toolId"] = "not_known" }) }));
        var writer = ToolDescriptor.Create<EchoInput, EchoOutput>("write_note", "tests", "Writes a note.", ToolCostClass.Cheap, ToolSideEffect.WritesLocal,
            (input, _) => Task.FromResult(new EchoOutput(input.Text)));
        // This session supplies only the conversation id and profile; the real session is built
        // directly so that DiscoverableTools can be set.
        var basis = Session(host, [search], userAuthorized: true);
        var session = new AgentSession
        {
            ConversationId = basis.ConversationId, Profile = basis.Profile, Transcript = [], Tools = [search],
            DiscoverableTools = [writer], UserRequestAuthorized = true,
        };

        await RunAsync(host, session);

        var offered = server.Requests.Select(r => r["tools"]!.AsArray().Select(t => (string)t!["function"]!["name"]!).ToArray()).ToList();
        // Before the search, only the loaded tool is offered.
        Assert.Equal(["find_tools"], offered[0]);
        // write_note is added after the search, and not_known is ignored.
        Assert.Equal(["find_tools", "write_note"], offered[1]);
    }

    [Fact]
    public async Task A_provider_failure_is_adaptive_evidence_and_a_decided_move_is_refused_when_fallback_is_disabled()
    {
        // Every request fails with 401.
        using var server = new FakeChatServer((_, _) => (401, FakeChatServer.Error("invalid api key")));
        // Registered as a singleton, so the instance resolved below is the same one the engine
        // uses inside its own scope.
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent()
            .AddSingleton<IAdaptiveReasoningCoordinator, UpgradingCoordinator>());
        var coordinator = (UpgradingCoordinator)host.Services.GetRequiredService<IAdaptiveReasoningCoordinator>();
        // The working context carries authority digest "d1", which the coordinator copies into
        // each decision.
        var working = new WorkingContextState(new WorkingContextIdentity(Guid.NewGuid(), "conversation-1"), new WorkingContextAuthority { Digest = "d1" });

        // Route fallback is disabled for this session.
        var events = await RunAsync(host, Session(host, [], adaptive: new AdaptiveAgentContext(), workingContext: working, disableFallback: true));

        // The provider failure reaches the coordinator exactly once, as a failed observation.
        var observed = Assert.Single(coordinator.Observations);
        Assert.NotEqual(AdaptiveFailure.None, observed.Failure);
        Assert.StartsWith("provider-failure:", observed.EvidenceId);
        // The coordinator proposed a stronger model, and the engine refused the move with this
        // reason.
        Assert.Equal(["host-route-fallback-disabled"], coordinator.Refusals);
        Assert.IsType<ErroredEvent>(events[^1]);
        // No second request was sent on another route.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task At_a_response_boundary_the_route_is_committed_and_queued_decisions_other_than_stay_are_reported()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("ok")));
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent()
            .AddSingleton<IAdaptiveReasoningCoordinator, UpgradingCoordinator>());
        var coordinator = (UpgradingCoordinator)host.Services.GetRequiredService<IAdaptiveReasoningCoordinator>();
        var working = new WorkingContextState(new WorkingContextIdentity(Guid.NewGuid(), "conversation-1"), new WorkingContextAuthority { Digest = "d1" });

        // The first observation is clean, so the coordinator stays; the second has failed, so it
        // proposes m-strong.
        var adaptive = new AdaptiveAgentContext
        {
            InitialObservations =
            [
                new AdaptiveReasoningObservation { EvidenceId = "verified", Failure = AdaptiveFailure.None },
                new AdaptiveReasoningObservation { EvidenceId = "failed", Failure = AdaptiveFailure.TaskCriterion },
            ],
        };

        var events = await RunAsync(host, Session(host, [], adaptive: adaptive, workingContext: working));

        Assert.IsType<FinishedEvent>(events[^1]);
        // The adaptive state is loaded once for the run.
        Assert.Equal(1, coordinator.Loads);
        // After the response, the route actually used (the host's provider with model m) is
        // recorded once.
        var route = Assert.Single(coordinator.ObservedRoutes);
        Assert.Equal((host.ProviderName, "m"), (route!.Provider, route.Model));
        // Initial observations reach the coordinator in list order.
        Assert.Equal(["verified", "failed"], coordinator.Observations.Select(o => o.EvidenceId));
        // The Stay decision produces no event; only the upgrade is reported.
        var change = Assert.Single(events.OfType<AdaptiveReasoningChangedEvent>());
        Assert.Equal((nameof(AdaptiveAction.UpgradeForCapability), "m-strong"), (change.Action, change.Model));
        // Moving to another model needs the context rebuilt from current sources; without checkpoints it is refused.
        Assert.Equal(["current-source-reconstruction-unavailable"], coordinator.Refusals);
    }

    [Fact]
    public async Task A_decided_move_with_a_rebuilt_context_sends_the_next_request_to_the_new_model()
    {
        // The tool call forces a second request, which gives the decided move a request to apply
        // to.
        using var server = new FakeChatServer((index, _) => index == 0
            ? (200, FakeChatServer.ToolCall("c1", "echo", new JsonObject { ["text"] = "x" }))
            : (200, FakeChatServer.Text("ok")));
        // ReplayingCheckpoints makes context reconstruction succeed, so the move is not refused as
        // it was in the previous test.
        using var host = new AgentHost(server, services => services.AddSydeTorSkills().AddSydeTorAgent()
            .AddSingleton<IAdaptiveReasoningCoordinator, UpgradingCoordinator>()
            .AddSingleton<IWorkingContextCheckpointCoordinator, ReplayingCheckpoints>());
        var working = new WorkingContextState(new WorkingContextIdentity(Guid.NewGuid(), "conversation-1"), new WorkingContextAuthority { Digest = "d1" });
        // A single failed observation, so the coordinator decides on m-strong.
        var adaptive = new AdaptiveAgentContext { InitialObservations = [new AdaptiveReasoningObservation { EvidenceId = "failed", Failure = AdaptiveFailure.TaskCriterion }] };

        var events = await RunAsync(host, Session(host, [TestTools.Echo()], adaptive: adaptive, workingContext: working));

        Assert.IsType<FinishedEvent>(events[^1]);
        // The first request still went to m; the request after the tool result went to m-strong.
        Assert.Equal(["m", "m-strong"], server.Requests.Select(r => (string)r["model"]!));
        var coordinator = (UpgradingCoordinator)host.Services.GetRequiredService<IAdaptiveReasoningCoordinator>();
        // The first response on the new route is recorded as the decision's boundary.
        Assert.Equal([("m-strong", "reconstructed-response-boundary")], coordinator.Boundaries);
        // No decision is left pending once its boundary has been recorded.
        Assert.Null(adaptive.Pending);
    }

    /// <summary>A ledger whose budget admits mission-1 without limits.</summary>
    private sealed class OpenLedger : IMissionBudgetLedger
    {
        /// <summary>
        /// Ignores the ids passed in and returns the same snapshot each time: every limit is null
        /// and mission-1 is in the admitted list.
        /// </summary>
        public Task<MissionBudgetSnapshot?> ReadAsync(Guid profileId, string reference, CancellationToken ct = default) =>
            Task.FromResult<MissionBudgetSnapshot?>(new(profileId, reference, new MissionBudgetLimits(null, null, null, null, null, null, null), ["mission-1"], []));
        /// <summary>
        /// Nothing is reserved, so there is nothing to release.
        /// </summary>
        public Task ReleaseUnusedAsync(Guid profileId, string reference, string operationId, CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>Rebuilds the provider transcript as it stands.</summary>
    private sealed class ReplayingCheckpoints : IWorkingContextCheckpointCoordinator
    {
        /// <summary>
        /// Default retention settings.
        /// </summary>
        public WorkingContextRetentionPolicy Retention { get; } = new();
        /// <summary>
        /// Reports a successful publish without storing anything.
        /// </summary>
        public Task<bool> PublishAsync(WorkingContextState state, WorkingContextCompactionResult result, IReadOnlyList<ChatMessage> durableTranscript, CancellationToken ct, bool requireDurable = false) =>
            Task.FromResult(true);
        /// <summary>
        /// Returns a copy of the provider transcript, so reconstruction never comes back null.
        /// </summary>
        public Task<IReadOnlyList<ChatMessage>?> ReconstructProviderAsync(WorkingContextState state, IReadOnlyList<ChatMessage> providerTranscript, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ChatMessage>?>(providerTranscript.ToList());
    }

    /// <summary>
    /// A pass-through protector that writes journal entries unchanged.
    /// </summary>
    private sealed class PlainJournalProtector : IToolJournalProtector
    {
        public string Protect(string value) => value;
        public string Unprotect(string value) => value;
    }

    /// <summary>Stays on a clean observation, proposes a stronger model on a failed one, and records what the engine reports back.</summary>
    private sealed class UpgradingCoordinator : IAdaptiveReasoningCoordinator
    {
        /// <summary>
        /// Public counters and lists that the tests read after a run.
        /// </summary>
        public int Loads;
        public List<AdaptiveReasoningObservation> Observations { get; } = [];
        public List<string> Refusals { get; } = [];
        public List<AdaptiveRouteState?> ObservedRoutes { get; } = [];
        public List<(string?, string?)> Boundaries { get; } = [];

        /// <summary>
        /// Counts each load and returns a snapshot with no decisions yet.
        /// </summary>
        public Task<AdaptiveExecutionSnapshot> LoadAsync(AdaptiveWorkIdentity identity, AdaptiveWorkAuthority authority, CancellationToken ct)
        {
            Loads++;
            return Task.FromResult(new AdaptiveExecutionSnapshot { Identity = identity, Authority = authority });
        }

        public Task<AdaptiveExecutionSnapshot> RecordUsageAsync(AdaptiveExecutionSnapshot state, AdaptiveUsageReference usage, CancellationToken ct) => Task.FromResult(state);

        /// <summary>
        /// Turns each observation into one Applied decision. The ids run "d-1", "d-2" by
        /// observation count. A clean observation keeps currentRoute; a failed one moves to
        /// m-strong with "high" on the same provider, which requires a known route.
        /// </summary>
        public Task<AdaptiveExecutionSnapshot> ObserveAsync(AdaptiveExecutionSnapshot state, AdaptiveReasoningObservation observation, AdaptiveRouteState? currentRoute,
            LlmRouterOptions admission, string userRequest, string? budgetReference, CancellationToken ct)
        {
            Observations.Add(observation);
            var stay = observation.Failure == AdaptiveFailure.None;
            var decision = new AdaptiveDecisionRecord
            {
                Id = Guid.NewGuid(),
                Decision = new AdaptiveDecision("d-" + Observations.Count, stay ? AdaptiveAction.Stay : AdaptiveAction.UpgradeForCapability, "observed " + observation.Failure),
                Outcome = AdaptiveDecisionOutcome.Applied,
                Before = currentRoute,
                After = stay ? currentRoute : new AdaptiveRouteState(currentRoute!.Provider, "m-strong", "high"),
                AuthorityDigest = state.Authority.Digest,
            };
            // Returns a new snapshot with the decision appended, keeping the earlier ones.
            return Task.FromResult(state with { Decisions = [.. state.Decisions, decision] });
        }

        /// <summary>
        /// Logs the reason and appends a Refused copy of the decision under a fresh id.
        /// </summary>
        public Task<AdaptiveExecutionSnapshot> RefuseProposalAsync(AdaptiveExecutionSnapshot state, AdaptiveDecisionRecord decision, string reason, string boundary, CancellationToken ct)
        {
            Refusals.Add(reason);
            return Task.FromResult(state with { Decisions = [.. state.Decisions, decision with { Id = Guid.NewGuid(), Outcome = AdaptiveDecisionOutcome.Refused, OutcomeReason = reason }] });
        }

        /// <summary>
        /// Records the model observed at the boundary and the boundary label, then appends a
        /// Completed copy of the decision.
        /// </summary>
        public Task<AdaptiveExecutionSnapshot> RecordBoundaryAsync(AdaptiveExecutionSnapshot state, AdaptiveDecisionRecord decision, AdaptiveRouteState? observedRoute,
            string? boundary, CancellationToken ct, IReadOnlyList<string> usageReferences)
        {
            Boundaries.Add((observedRoute?.Model, boundary));
            return Task.FromResult(state with { Decisions = [.. state.Decisions, decision with { Id = Guid.NewGuid(), Outcome = AdaptiveDecisionOutcome.Completed }] });
        }

        /// <summary>
        /// Logs the route and makes it the snapshot's CurrentRoute.
        /// </summary>
        public Task<AdaptiveExecutionSnapshot> RecordObservedRouteAsync(AdaptiveExecutionSnapshot state, AdaptiveRouteState? observedRoute, CancellationToken ct)
        {
            ObservedRoutes.Add(observedRoute);
            return Task.FromResult(state with { CurrentRoute = observedRoute });
        }
    }
}
