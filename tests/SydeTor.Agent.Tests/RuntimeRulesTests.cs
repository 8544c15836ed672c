/*
 * Tests small runtime rules one at a time: the repeated tool call guard, the per-conversation
 * execution gate, steering repeated after a restart, the check for a user's "no tools" directive,
 * and the check for settled tool calls. Each subject is built directly with no host and gets
 * hand-built transcripts or events. Use and Result build an assistant tool-use message and a
 * tool-result message that share an id, so the guard can pair each call with its outcome.
 */
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Tests;

public sealed class RuntimeRulesTests
{
    private static ChatMessage Use(string id, string tool, JsonObject input) => new(ChatRole.Assistant, [new ToolUsePart(id, tool, input)]);
    private static ChatMessage Result(string id, string content, bool isError) => new(ChatRole.Tool, [new ToolResultPart(id, content, isError)]);

    /// <summary>
    /// Conversation "c" is fixed, and RawInput is the same object as the parsed input, so the guard
    /// sees identical arguments either way.
    /// </summary>
    private static ToolInvocationRequest Request(string tool, ToolSideEffect effect, JsonObject input, List<ChatMessage> transcript)
        => new(tool, effect, input, "c", transcript) { RawInput = input };

    [Fact]
    public async Task The_repeat_guard_redirects_an_identical_failing_call_at_the_limit_and_counts_only_the_current_turn()
    {
        var guard = new AgentRepeatedToolCallGuard();
        var input = new JsonObject { ["path"] = "a.txt" };
        var transcript = new List<ChatMessage> { ChatMessage.Text(ChatRole.User, "Write the file.") };
        // Adds two identical failing writes, each with its error result and a copy of the
        // arguments.
        for (var i = 0; i < 2; i++)
        {
            transcript.Add(Use("w" + i, "files.write", (JsonObject)input.DeepClone()));
            transcript.Add(Result("w" + i, "permission denied", isError: true));
        }
        // After two identical failures the call is still allowed; the limit has not been reached
        // yet.
        Assert.True((await guard.InspectAsync(Request("files.write", ToolSideEffect.WritesLocal, input, transcript))).Allowed);

        // The third identical failure reaches the limit.
        transcript.Add(Use("w2", "files.write", (JsonObject)input.DeepClone()));
        transcript.Add(Result("w2", "permission denied", isError: true));
        var blocked = await guard.InspectAsync(Request("files.write", ToolSideEffect.WritesLocal, input, transcript));
        Assert.False(blocked.Allowed);
        // The refusal is a recovery redirect, not a plain block, and its reason carries
        // BlockMarker.
        Assert.True(blocked.IsRecoveryRedirect);
        Assert.Contains(AgentRepeatedToolCallGuard.BlockMarker, blocked.BlockReason);
        // Other arguments that keep getting the same error are redirected too, with the recovery text.
        var sameError = await guard.InspectAsync(Request("files.write", ToolSideEffect.WritesLocal, new JsonObject { ["path"] = "b.txt" }, transcript));
        // A different path is refused as well, because the same error keeps coming back; this
        // reason starts with RecoveryMarker instead.
        Assert.False(sameError.Allowed);
        Assert.StartsWith(AgentRepeatedToolCallGuard.RecoveryMarker, sameError.BlockReason);

        // A new user message starts a new turn, and earlier failures no longer count.
        transcript.Add(ChatMessage.Text(ChatRole.User, "Try again now, I fixed the permissions."));
        // After a new user message the earlier failures are no longer counted, so only the
        // messages since the latest user message count.
        Assert.True((await guard.InspectAsync(Request("files.write", ToolSideEffect.WritesLocal, input, transcript))).Allowed);
    }

    [Fact]
    public async Task The_repeat_guard_redirects_the_third_identical_read_only_call()
    {
        var guard = new AgentRepeatedToolCallGuard();
        var input = new JsonObject { ["query"] = "invoices" };
        var transcript = new List<ChatMessage> { ChatMessage.Text(ChatRole.User, "Find my invoices.") };
        transcript.Add(Use("r0", "notes.search", (JsonObject)input.DeepClone()));
        transcript.Add(Result("r0", "{\"items\":[1,2]}", isError: false));
        // One earlier identical read-only call with a result is still allowed.
        Assert.True((await guard.InspectAsync(Request("notes.search", ToolSideEffect.ReadOnly, input, transcript))).Allowed);

        transcript.Add(Use("r1", "notes.search", (JsonObject)input.DeepClone()));
        transcript.Add(Result("r1", "{\"items\":[1,2]}", isError: false));
        // With two identical successful reads already in the turn, the third identical read is
        // refused, even though nothing failed.
        var decision = await guard.InspectAsync(Request("notes.search", ToolSideEffect.ReadOnly, input, transcript));
        Assert.False(decision.Allowed);
        Assert.Contains(AgentRepeatedToolCallGuard.ReadOnlyRepeatMarker, decision.BlockReason);
    }

    [Fact]
    public async Task The_conversation_gate_runs_one_turn_per_conversation_and_frees_the_slot_on_dispose()
    {
        var gate = new AgentConversationExecutionGate();
        // Takes the slot for "c1" and keeps it until disposal.
        var held = await gate.AcquireAsync("c1");

        // A second holder for "c1" is refused at once, while "c2" is independent.
        Assert.False(gate.TryAcquire("c1", out _));
        Assert.True(gate.TryAcquire("c2", out var other));
        await other!.DisposeAsync();
        // An async acquire for the busy "c1" is left waiting instead of failing.
        var waiting = gate.AcquireAsync("c1").AsTask();
        Assert.False(waiting.IsCompleted);

        await held.DisposeAsync();
        // Disposing twice must not release a second slot; otherwise two turns could run in "c1" at
        // once.
        await held.DisposeAsync();  // a second dispose releases nothing more
        // The waiting acquire finishes once the slot is freed; the timeout stops the test from
        // hanging if it never does.
        await using var next = await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        // The waiter now holds "c1", so a try-acquire is still refused.
        Assert.False(gate.TryAcquire("c1", out _));
    }

    [Fact]
    public async Task A_repeated_steer_after_a_restart_is_accepted_but_an_applied_update_is_not_queued_again()
    {
        // One event store serves both coordinators, which is how the later coordinator sees what
        // happened before the restart.
        var store = new InMemoryAgentThreadEventStore();
        var turnId = Guid.NewGuid();
        var request = new AgentTurnSteeringRequest("c", "s1", "Use the new address.", "k1", "user");
        // The turn's start is recorded before any steering request arrives.
        await store.AppendAsync("c", turnId, "started", new TurnStarted("s1", Guid.NewGuid(), "Tester"));
        var before = new AgentTurnSteeringCoordinator(store);
        var source = before.Register("c", turnId, "s1");
        Assert.True((await before.SteerAsync(request)).Accepted);
        // The first coordinator queued the update, and the test takes it as the running turn
        // would.
        Assert.True(source.TryTake(out var update));
        // Records the update as applied under the key "k1", which is what lets the later
        // coordinator recognise it.
        await store.AppendAsync("c", turnId, "applied-k1", new TurnSteeringApplied("s1", update.SteeringId));

        // After a restart the same turn is registered again and the client repeats its request.
        var after = new AgentTurnSteeringCoordinator(store);
        var resumed = after.Register("c", turnId, "s1");
        // The repeated request is still accepted, so a client retrying after a restart gets no
        // error.
        Assert.True((await after.SteerAsync(request)).Accepted);
        // Nothing is queued again, because the store already shows this steering key as applied.
        Assert.False(resumed.TryTake(out _));
    }

    /// <summary>
    /// Only a plain directive withholds tools; an exception ("except search"), a question, or a
    /// directive inside a quoted line starting with "&gt;" does not.
    /// </summary>
    [Theory]
    [InlineData("Please don't use any tools.", true)]
    [InlineData("Answer without tools.", true)]
    [InlineData("Don't use tools, except search.", false)]
    [InlineData("Can you use tools to check my calendar?", false)]
    [InlineData("> don't use tools\nWhat does this quote mean?", false)]
    public void A_turn_withholds_tools_only_on_an_unqualified_authored_directive(string message, bool withholds)
        => Assert.Equal(withholds, UserToolUseRestriction.WithholdsAllTools(message));

    /// <summary>
    /// A tool call counts as settled only when each start has exactly one completion and no
    /// dispatched call failed.
    /// </summary>
    [Fact]
    public void Tool_calls_are_settled_only_when_every_start_has_one_completion_and_no_dispatched_error()
    {
        var input = new JsonObject();
        TurnEvent Start(string id) => new ToolCallStarted("t", id, "x", input);
        // Completions default to a successful, dispatched call unless the test says otherwise.
        TurnEvent Done(string id, bool error = false, bool dispatched = true) => new ToolCallCompleted("t", id, "x", "r", error, TimeSpan.Zero) { WasDispatched = dispatched };

        // An error on a call that was never dispatched still counts as settled, because the call
        // never ran.
        Assert.True(AgentToolCallSettlementPolicy.IsSettled([Start("a"), Done("a"), Start("b"), Done("b", error: true, dispatched: false)]));
        // An empty event list is not settled, since there is nothing to settle.
        Assert.False(AgentToolCallSettlementPolicy.IsSettled([]));
        Assert.False(AgentToolCallSettlementPolicy.IsSettled([Start("a")]));
        // Two starts with the same id and one completion are not settled.
        Assert.False(AgentToolCallSettlementPolicy.IsSettled([Start("a"), Start("a"), Done("a")]));
        // An error on a dispatched call leaves the calls unsettled.
        Assert.False(AgentToolCallSettlementPolicy.IsSettled([Start("a"), Done("a", error: true)]));
    }
}
