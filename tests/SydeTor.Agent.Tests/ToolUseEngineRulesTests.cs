/*
 * Tests rules of the tool-use agent engine and its helpers. These cover how unknown or failing
 * tool calls, provider errors and runaway tool loops end a turn, and how an interrupted transcript
 * is repaired. They also cover how tool results, receipts, transcripts and stored sessions are cut
 * or rewritten. RunAsync builds an AgentHost with durable sessions around a FakeChatServer, which
 * answers from the request index and body. It seeds the transcript, runs one turn with "Go", and
 * returns the events, the session and the server. The host and scope are disposed before it
 * returns, so each caller disposes the returned server itself.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Tests;

public sealed class ToolUseEngineRulesTests
{
    private static async Task<(List<AgentChatEvent> Events, AgentSession Session, FakeChatServer Server)> RunAsync(
        Func<int, JsonObject, (int, string)> answer,
        IReadOnlyList<ToolDescriptor> tools,
        Action<List<ChatMessage>>? seed = null,
        int maxIterations = 10)
    {
        var server = new FakeChatServer(answer);
        using var host = new AgentHost(server, services => services.AddDurableAgentSessions());
        using var scope = host.Services.CreateScope();
        // maxIterations goes into the session, and that is where the loop limit test sets it.
        var session = host.Session(tools, maxIterations);
        // Seeding happens before the run, so the engine sees these messages as earlier history.
        seed?.Invoke(session.Transcript);
        var events = await TestTools.CollectAsync(
            scope.ServiceProvider.GetRequiredService<IToolUseAgentEngine>().RunAsync(session, "Go"));
        return (events, session, server);
    }

    [Fact]
    public async Task A_call_the_engine_cannot_run_is_answered_with_an_error_result_and_the_turn_goes_on()
    {
        // This tool throws on every call, so its error has to come back as a tool result.
        var failing = ToolDescriptor.Create<EchoInput, EchoOutput>(
            "broken", "tests", "Always fails.", ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            (_, _) => throw new InvalidOperationException("disk is gone"));
        // The first reply calls a tool that does not exist, the second calls the failing tool, and
        // every later reply is plain text that ends the turn.
        var (events, session, server) = await RunAsync((index, _) => index switch
        {
            0 => (200, FakeChatServer.ToolCall("a", "missing_tool", new JsonObject())),
            1 => (200, FakeChatServer.ToolCall("b", "broken", new JsonObject { ["text"] = "x" })),
            _ => (200, FakeChatServer.Text("Gave up.")),
        }, [failing]);
        using (server)
        {
            var completed = events.OfType<ToolCallCompletedEvent>().ToList();
            Assert.Equal(2, completed.Count);
            Assert.True(completed[0].IsError);
            // The unknown tool was answered with an error without being dispatched.
            Assert.False(completed[0].WasDispatched);
            Assert.Contains("Unknown tool", completed[0].Result);
            Assert.True(completed[1].IsError);
            // The failing tool was dispatched, and its exception message is passed on in the
            // result text.
            Assert.True(completed[1].WasDispatched);
            Assert.Contains("disk is gone", completed[1].Result);
            // The turn goes on after both errors and finishes with the model's final text.
            Assert.Equal("Gave up.", Assert.IsType<FinishedEvent>(events[^1]).FinalText);
            // Every tool call in the transcript has its result.
            Assert.Empty(TranscriptToolResultRepair.FindUnresolvedToolUses(session.Transcript));
        }
    }

    [Fact]
    public async Task A_provider_failure_ends_the_turn_with_an_error_and_keeps_the_user_message()
    {
        // Every request gets a 401, so the first model call fails.
        var (events, session, server) = await RunAsync((_, _) => (401, FakeChatServer.Error("invalid api key")), []);
        using (server)
        {
            // The last event is an error with a message, and no finish event appears.
            var error = Assert.IsType<ErroredEvent>(events[^1]);
            Assert.False(string.IsNullOrWhiteSpace(error.Message));
            Assert.DoesNotContain(events, e => e is FinishedEvent);
            // Only the user's message stays in the transcript; no partial assistant message is
            // written.
            Assert.Equal(ChatRole.User, Assert.Single(session.Transcript).Role);
        }
    }

    [Fact]
    public async Task A_model_that_never_stops_calling_tools_is_stopped_at_the_iteration_limit()
    {
        // Each reply calls echo again with a new id taken from the request index, so the model
        // never stops on its own.
        var (events, session, server) = await RunAsync(
            (index, _) => (200, FakeChatServer.ToolCall("c" + index, "echo", new JsonObject { ["text"] = "again" })),
            [TestTools.Echo()], maxIterations: 3);
        using (server)
        {
            // With a limit of 3, exactly three model requests are sent.
            Assert.Equal(3, server.Requests.Count);
            // The error message is expected to name the limit.
            Assert.Contains("3", Assert.IsType<ErroredEvent>(events[^1]).Message);
            // Each of the three requested calls still got its result before the stop.
            Assert.Equal(3, events.OfType<ToolCallCompletedEvent>().Count());
        }
    }

    [Fact]
    public async Task Calls_an_interrupted_turn_left_open_are_closed_before_the_new_message()
    {
        // The seeded assistant message has a tool call with no result, as an interrupted turn
        // would leave it.
        var (_, session, server) = await RunAsync((_, _) => (200, FakeChatServer.Text("ok")), [TestTools.Echo()], transcript =>
        {
            transcript.Add(ChatMessage.Text(ChatRole.User, "Earlier"));
            transcript.Add(new ChatMessage(ChatRole.Assistant, [new ToolUsePart("old-1", "echo", new JsonObject { ["text"] = "x" })]));
        });
        using (server)
        {
            // Index 2 comes right after the two seeded messages, so the repair comes before the
            // new message.
            var repair = session.Transcript[2];
            Assert.Equal(ChatRole.Tool, repair.Role);
            var result = Assert.IsType<ToolResultPart>(Assert.Single(repair.Parts));
            // The repair answers the open call "old-1" with an error result that says the outcome
            // is unknown.
            Assert.Equal(("old-1", true), (result.ToolUseId, result.IsError));
            Assert.Equal(PendingToolCallRecovery.OutcomeUnknownText, result.Content);
            // The new user message follows the repair at index 3.
            Assert.Equal(ChatRole.User, session.Transcript[3].Role);
        }
    }

    [Fact]
    public void Repair_wording_says_whether_a_call_ran_and_whether_repeating_it_is_safe()
    {
        var transcript = new List<ChatMessage>
        {
            new(ChatRole.Assistant,
            [
                new ToolUsePart("queued", "write", new JsonObject()),
                new ToolUsePart("reading", "read", new JsonObject()),
                new ToolUsePart("writing", "write", new JsonObject()),
            ]),
        };
        var at = DateTimeOffset.UtcNow;
        // "queued" has only one timestamp and counts as not started. "reading" and "writing" have
        // a second timestamp and count as started. "writing" has no side-effect class and gets the
        // same wording as a write.
        var journal = new[]
        {
            new PendingToolCall("queued", "write", "{}", ToolSideEffect.WritesLocal, at),
            new PendingToolCall("reading", "read", "{}", ToolSideEffect.ReadOnly, at, at),
            new PendingToolCall("writing", "write", "{}", null, at, at),
        };

        var texts = PendingToolCallRecovery.BuildRepairMessages(transcript, journal)
            .Select(m => ((ToolResultPart)m.Parts[0]).Content).ToList();
        var stopped = PendingToolCallRecovery.BuildRepairMessages(transcript, journal, PendingToolCallCloseCause.Stopped)
            .Select(m => ((ToolResultPart)m.Parts[0]).Content).ToList();

        // Worked mapping: not started gives NotStartedText, started and read-only gives
        // OutcomeUnknownReadOnlyText, and started with any other side effect gives
        // OutcomeUnknownText.
        Assert.Equal([PendingToolCallRecovery.NotStartedText, PendingToolCallRecovery.OutcomeUnknownReadOnlyText, PendingToolCallRecovery.OutcomeUnknownText], texts);
        // The Stopped cause picks the matching Stopped wording for each of the three cases.
        Assert.Equal([PendingToolCallRecovery.StoppedNotStartedText, PendingToolCallRecovery.StoppedOutcomeUnknownReadOnlyText, PendingToolCallRecovery.StoppedOutcomeUnknownText], stopped);
    }

    [Fact]
    public void A_receipt_masks_a_bearer_token_and_a_prefixed_secret_in_plain_text()
    {
        // Both a bearer token and a secret given as client_secret=value must be masked in plain,
        // non-JSON text.
        var receipt = AgentActionReceiptSanitizer.SanitizeResult("Sent with Authorization: Bearer abc123 and client_secret=s3cr3t");

        Assert.DoesNotContain("abc123", receipt);
        Assert.DoesNotContain("s3cr3t", receipt);
    }

    [Fact]
    public void A_truncated_json_result_stays_parseable_and_says_it_is_partial()
    {
        // 400 objects serialise to far more than 2,000 characters, so the cut has to happen.
        var items = new JsonArray(Enumerable.Range(0, 400).Select(i => (JsonNode)new JsonObject { ["id"] = i, ["name"] = "item " + i }).ToArray());
        var full = items.ToJsonString();

        var cut = ToolUseAgentEngine.TruncateToolResult(full, 2_000);

        // The kept part ends right before the truncation note.
        var marker = cut.IndexOf("\n\n[truncated:", StringComparison.Ordinal);
        Assert.True(marker > 0);
        // The kept part still parses as a JSON array with at least one item and fewer than all
        // 400, so the cut falls between whole items.
        var kept = Assert.IsType<JsonArray>(JsonNode.Parse(cut[..marker]));
        Assert.InRange(kept.Count, 1, 399);
        Assert.Contains("PARTIAL", cut);
        // A limit of 0 returns the same string instance uncut.
        Assert.Same(full, ToolUseAgentEngine.TruncateToolResult(full, 0));
    }

    [Fact]
    public async Task Compaction_keeps_the_latest_turn_verbatim_and_never_splits_a_call_from_its_result()
    {
        // The latest turn starts at index 4. Call t1 at index 1 and its result at index 2 form a
        // pair that must not be split.
        var transcript = new List<ChatMessage>
        {
            ChatMessage.Text(ChatRole.User, "Find the report."),
            new(ChatRole.Assistant, [new ToolUsePart("t1", "files.search", new JsonObject { ["q"] = "report" })]),
            new(ChatRole.Tool, [new ToolResultPart("t1", "report.pdf")]),
            ChatMessage.Text(ChatRole.Assistant, "Found report.pdf."),
            ChatMessage.Text(ChatRole.User, "Now summarise it."),
            new(ChatRole.Assistant, [new ToolUsePart("t2", "files.read", new JsonObject())]),
            new(ChatRole.Tool, [new ToolResultPart("t2", "boom", IsError: true)]),
        };
        var compactor = new SemanticWorkingContextCompactor();

        // With no preserve index, the four messages before the latest user message are compacted
        // into one checkpoint.
        var latest = await compactor.CompactAsync(new WorkingContextCompactionRequest(transcript, WorkingContextCompactionReason.UserRequested));
        // A boundary inside the first call/result pair moves back to the call.
        var split = await compactor.CompactAsync(new WorkingContextCompactionRequest(transcript, WorkingContextCompactionReason.UserRequested, PreserveFromIndex: 2));

        // This compactor is built with no arguments, and the test expects its deterministic
        // fallback to have been used.
        Assert.True(latest.UsedDeterministicFallback);
        Assert.Equal(4, latest.CompactedMessageCount);
        // The first output message is the checkpoint, and everything from index 4 on is kept as it
        // was.
        Assert.Equal(transcript.Skip(4), latest.Messages.Skip(1));
        Assert.StartsWith(SemanticWorkingContextCompactor.CheckpointHeading, ((TextPart)latest.Messages[0].Parts[0]).Text);
        // Completed work lists each finished tool as "tool: result".
        Assert.Contains("files.search: report.pdf", latest.Snapshot.CompletedWork);
        // Only message 0 is compacted, and messages 1 to 6 are kept.
        Assert.Equal(1, split.CompactedMessageCount);
        Assert.Equal(transcript.Skip(1), split.Messages.Skip(1));
    }

    [Fact]
    public void Only_the_latest_host_continuation_stays_and_a_run_of_earlier_ones_becomes_one_marker()
    {
        const string Continue = "Continue the objective.";
        var messages = new List<ChatMessage>
        {
            ChatMessage.Text(ChatRole.User, "Build the site."),
            ChatMessage.Text(ChatRole.User, Continue),
            ChatMessage.Text(ChatRole.User, Continue),
            ChatMessage.Text(ChatRole.Assistant, "Working."),
            ChatMessage.Text(ChatRole.User, Continue),
        };

        // Given ["Build the site."] as the third list, the two leading continuations become a
        // single HistoricalContinuationText marker and only the last one stays. When the
        // continuation text is also in the third list, nothing is changed.
        var compacted = ContinuationPromptCompactor.Compact(messages, [Continue], ["Build the site."]);
        var untouched = ContinuationPromptCompactor.Compact(messages, [Continue], [Continue]);

        Assert.Equal(
            ["Build the site.", ContinuationPromptCompactor.HistoricalContinuationText, "Working.", Continue],
            compacted.Select(m => ((TextPart)m.Parts[0]).Text));
        Assert.Equal(messages, untouched);
    }

    [Fact]
    public async Task Rewriting_the_last_assistant_text_changes_only_the_newest_match()
    {
        var store = new InMemoryAgentSessionStore();
        await store.AppendRangeAsync("c", [
            ChatMessage.Text(ChatRole.Assistant, "draft: one"),
            ChatMessage.Text(ChatRole.User, "draft: from the user"),
            ChatMessage.Text(ChatRole.Assistant, "draft: two"),
        ]);

        // Only the newest assistant message matching "draft" is rewritten; the earlier assistant
        // message and the user's message stay as they were.
        Assert.True(await store.ReplaceLastAssistantTextAsync("c", "draft", "final"));
        // An unknown conversation reports false.
        Assert.False(await store.ReplaceLastAssistantTextAsync("unknown", "draft", "final"));

        // Reads the last part of each message, which holds the text the rewrite changed.
        var texts = (await store.LoadAsync("c")).Select(m => ((TextPart)m.Parts[^1]).Text).ToList();
        Assert.Equal(["draft: one", "draft: from the user", "final"], texts);
    }

    [Fact]
    public async Task The_tool_journal_returns_a_redelivered_call_unchanged_and_rejects_a_stale_update()
    {
        // A unique temporary folder keeps test runs apart; it is removed in the finally block.
        var root = Path.Combine(Path.GetTempPath(), "sydetor-journal-" + Guid.NewGuid().ToString("N"));
        try
        {
            // PlainProtector returns values unchanged, so the journal is stored without any
            // transformation.
            var store = new FileScheduledToolStore(root, new PlainProtector());
            var arguments = new JsonObject { ["path"] = "a.txt" };
            var record = new ScheduledToolRecord
            {
                OperationId = "op-1",
                Identity = new ToolScheduleIdentity("profile", "conversation", "turn", null, 1),
                CallId = "call-1",
                ToolId = "files.write",
                ArgumentsReference = FileScheduledToolStore.Hash(arguments.ToJsonString()),
                Capability = new ToolSchedulingCapability(),
            };

            // The first registration returns the very instance passed in.
            var first = await store.RegisterAsync(record, arguments, CancellationToken.None);
            // A redelivered registration with the same operation gets back a record with the same
            // call, tool, arguments reference and version 0, so nothing new is created.
            var again = await store.RegisterAsync(record, arguments, CancellationToken.None);
            Assert.Same(record, first);
            Assert.Equal((record.CallId, record.ToolId, record.ArgumentsReference, 0L), (again.CallId, again.ToolId, again.ArgumentsReference, again.Version));
            // Reusing the operation id for a different tool is refused with InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                store.RegisterAsync(record with { ToolId = "files.delete" }, arguments, CancellationToken.None));

            var running = record with { State = ScheduledToolState.Running };
            // An update that expects version 0 applies, and the stored version becomes 1.
            Assert.True(await store.UpdateAsync(running, 0, CancellationToken.None));
            // A second update that still expects version 0 is stale and is refused.
            Assert.False(await store.UpdateAsync(running with { State = ScheduledToolState.Completed }, 0, CancellationToken.None));
            var stored = Assert.Single(await store.ReadTurnAsync(record.Identity, CancellationToken.None));
            // The stored record stays Running at version 1, so the refused update changed nothing.
            Assert.Equal((ScheduledToolState.Running, 1L), (stored.State, stored.Version));
        }
        finally
        {
            // Cleanup ignores IOException so a locked file cannot fail an otherwise passing test.
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Both Protect and Unprotect return their input unchanged.
    /// </summary>
    private sealed class PlainProtector : IToolJournalProtector
    {
        public string Protect(string value) => value;
        public string Unprotect(string value) => value;
    }
}
