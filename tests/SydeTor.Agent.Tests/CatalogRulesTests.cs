/*
 * Tests the tool catalog and the dispatch rules. It covers search ranking, resolving and
 * validating a model's tool call, cancelling a tool that stays silent too long, and an admitted
 * catalog that seals a set of tools and gates each call on the current turn. Tools come from the
 * Tool helper around an echo handler, so they differ only in id, description, owner, cost class
 * and keywords. The admission test sets the async-local current turn by hand and clears it at the
 * end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.Tests;

public sealed class CatalogRulesTests
{
    /// <summary>
    /// Every tool built here is read-only and echoes its input text. Cost, owner and keywords are
    /// what the search test varies.
    /// </summary>
    private static ToolDescriptor Tool(string id, string description, ToolCostClass cost = ToolCostClass.Cheap, string owner = "tests", params string[] keywords)
        => ToolDescriptor.Create<EchoInput, EchoOutput>(id, owner, description, cost, ToolSideEffect.ReadOnly,
            (input, ct) => Task.FromResult(new EchoOutput(input.Text)), keywords);

    [Fact]
    public void Search_puts_an_exact_id_first_then_keyword_hits_and_prefers_the_cheaper_tool_on_a_tie()
    {
        var catalog = new InMemoryCapabilityCatalog();
        catalog.Register(Tool("mail.send", "Send an email message.", ToolCostClass.External));
        catalog.Register(Tool("mail.draft", "Draft an email message.", ToolCostClass.Cheap));
        catalog.Register(Tool("notes.find", "Find notes.", keywords: ["email"]));
        catalog.Register(Tool("calendar.list", "List events.", owner: "calendar"));

        // For "email", the tool carrying the explicit keyword ranks first. The two description
        // matches tie, and the cheap draft comes before the external send.
        Assert.Equal(["notes.find", "mail.draft", "mail.send"], catalog.Search("email").Select(t => t.ToolId));
        Assert.Equal("mail.send", catalog.Search("mail.send")[0].ToolId);
        // Restricting to the calendar owner leaves no tool matching "email".
        Assert.Empty(catalog.Search("email", ownerAgentId: "calendar"));
        // A blank goal lists tools by id.
        Assert.Equal(["calendar.list", "mail.draft"], catalog.Search(" ", topK: 2).Select(t => t.ToolId));
    }

    [Fact]
    public void Dispatch_plans_tell_unresolved_invalid_and_validated_calls_apart()
    {
        var tool = Tool("echo.say", "Echo.");
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        // The underscore spelling a provider may send resolves to the dotted id.
        Assert.Same(tool, ToolDispatchPolicy.Resolve([tool], "echo_say"));
        // With no resolved tool passed in, the capture reports unresolved-tool.
        Assert.Equal("unresolved-tool", ToolDispatchPolicy.Capture("nope", new JsonObject(), null, options).Outcome);
        // An empty object fails input validation for the echo tool.
        var missing = ToolDispatchPolicy.Capture("echo.say", new JsonObject(), tool, options);
        Assert.Equal(("invalid-input", false), (missing.Outcome, missing.InputValidated));
        var valid = ToolDispatchPolicy.Capture("echo.say", new JsonObject { ["text"] = "hi" }, tool, options);
        Assert.Equal(("validated-input", true, "echo.say"), (valid.Outcome, valid.InputValidated, valid.CanonicalName));
        // A validated capture carries a SHA-256 of the typed input.
        Assert.NotNull(valid.TypedInputSha256);
    }

    [Fact]
    public async Task A_tracked_tool_that_never_reports_is_cancelled_once_its_silence_budget_runs_out()
    {
        var broker = new InMemoryAgentToolProgressBroker();
        using var cancellation = new CancellationTokenSource();
        // The silence budget is 50 ms, and nothing ever reports progress for call-1.
        using var tracked = broker.Track("call-1", "slow.tool", cancellation, TimeSpan.FromMilliseconds(50));

        // Waits up to five seconds on the tracked token itself. The continuation swallows the
        // cancellation, so the wait ends as soon as the broker cancels.
        await Task.Delay(TimeSpan.FromSeconds(5), cancellation.Token).ContinueWith(_ => { });

        Assert.True(cancellation.IsCancellationRequested);
    }

    [Fact]
    public async Task Admitted_capabilities_are_sealed_and_run_only_inside_an_admitted_turn_with_narrowed_accounts()
    {
        var turns = new AsyncLocalCurrentTurnContextAccessor();
        // The admission delegate always returns true, so only the manifest and the current turn
        // decide.
        var catalog = new AdmittedCapabilityCatalog(turns, (_, _, _) => ValueTask.FromResult(true));
        IReadOnlySet<Guid>? seenAccounts = null;
        catalog.Register(ToolDescriptor.Create<EchoInput, EchoOutput>("echo.say", "tests", "Echo.", ToolCostClass.Cheap, ToolSideEffect.ReadOnly,
            (input, ct) =>
            {
                seenAccounts = turns.Current?.AllowedSourceAccountIds;
                return Task.FromResult(new EchoOutput(input.Text));
            }));
        var profile = Guid.NewGuid();
        Guid admittedAccount = Guid.NewGuid(), otherAccount = Guid.NewGuid();
        // The manifest pins echo.say to the fingerprint it has at admission and lists one account
        // and the entry "p/m".
        catalog.Admit(new CapabilityAdmissionManifest("run-1", profile, "tenant", 1,
            new Dictionary<string, string> { ["echo.say"] = AdmittedCapabilityCatalog.Fingerprint(catalog.Get("echo.say")!) },
            [admittedAccount], ["p/m"]));

        // Admission is immutable: an unknown tool stays invisible and nothing can be removed.
        catalog.Register(Tool("other.tool", "Other."));
        Assert.Null(catalog.Get("other.tool"));
        Assert.Throws<InvalidOperationException>(() => catalog.Unregister("echo.say"));

        var tool = catalog.Get("echo.say")!;
        turns.Current = null;
        // With no current turn, the call is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => tool.Invoke(new EchoInput("x"), CancellationToken.None));

        // The turn offers two accounts and admits echo.say by id.
        var turn = new CurrentTurnContext("c", Guid.NewGuid(), profile, "p", "m", new HashSet<Guid> { admittedAccount, otherAccount })
        {
            AdmittedToolIds = new HashSet<string> { "echo.say" },
        };
        // Changing only the model makes the same turn unauthorized.
        turns.Current = turn with { Model = "other-model" };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => tool.Invoke(new EchoInput("x"), CancellationToken.None));

        turns.Current = turn;
        var output = Assert.IsType<EchoOutput>(await tool.Invoke(new EchoInput("x"), CancellationToken.None));
        Assert.Equal("x", output.Echoed);
        // The call saw only the admitted account, and the turn is restored afterwards.
        Assert.Equal([admittedAccount], seenAccounts!);
        Assert.Same(turn, turns.Current);
        // Cleared so that the async-local value does not carry into later code on this flow.
        turns.Current = null;
    }
}
