/*
 * Runs the router's selection path end to end against a FakeChatServer and checks what it leaves
 * behind: audit rows, requests the server saw, or the exception thrown. Each test builds a
 * RoutingHost, connects a source with AddSource, and uses the provider name it returns to pin or
 * prefer routes before calling the router. The cases cover audit rows around a call, an automatic
 * preference that may not fall back, model-scout choice when nothing is pinned, retrying an
 * unparsable typed reply, and embeddings refused on this device.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting;

namespace SydeTor.LlmRouting.Tests;

/// <summary>The selection, audit and admission rules of the router's first-commit selection path.</summary>
public sealed class RouterSelectionRulesTests
{
    /// <summary>
    /// One successful call and one blocked call must together leave four audit rows in a fixed
    /// order.
    /// </summary>
    [Fact]
    public async Task Every_call_leaves_a_selection_row_and_receipts_before_and_after_the_provider_call()
    {
        // The server answers every request with the same completion, so only routing decides the
        // outcome.
        using var server = new FakeChatServer(_ => (200, FakeChatServer.Completion("ok")));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);
        await host.PinAsync("summarization", provider, "m");
        var audit = host.Services.GetRequiredService<ILlmRoutingAuditStore>();

        // The pinned function type succeeds and should produce the selection, execution-started
        // and execution rows.
        await host.Router.GenerateResponseAsync("summarization", "x");
        // Nothing is pinned for classification, so selection is blocked, but a selection row is
        // still expected.
        await Assert.ThrowsAsync<LlmRouteSelectionBlockedException>(() => host.Router.GenerateResponseAsync("classification", "x"));

        // Reversing the query result gives the order the assertions expect, with the oldest row
        // first; the limit of 10 leaves room for all four rows.
        var rows = (await audit.QueryAsync(new LlmRoutingAuditQuery { Limit = 10 })).Reverse().ToList();
        Assert.Equal(["selection", "execution-started", "execution", "selection"], rows.Select(r => r.EventKind));
        // The first three rows come from one call, so they must share a single correlation id.
        Assert.Single(rows.Take(3).Select(r => r.CorrelationId).Distinct());
        // rows[2] is the execution row of the pinned call; rows[3] is the blocked classification
        // selection.
        Assert.True(rows[2].Succeeded);
        Assert.False(rows[3].Succeeded);
        Assert.Equal("classification", rows[3].FunctionType);
    }

    [Fact]
    public async Task An_automatic_route_may_not_fall_back_without_a_model_scout_receipt()
    {
        // The model "primary" always fails with 503 and any other model succeeds, so a fallback
        // would be visible.
        using var server = new FakeChatServer(body => (string?)body["model"] == "primary"
            ? (503, FakeChatServer.Error("overloaded"))
            : (200, FakeChatServer.Completion("from fallback")));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);
        // The preference is written through the settings provider instead of PinAsync, and no
        // model-scout receipt backs its fallback.
        await host.Settings.SetFunctionPreferenceAsync(new LlmFunctionPreference
        {
            FunctionType = "summarization", PreferredProvider = provider, PreferredModel = "primary",
            FallbackProvider = provider, FallbackModel = "backup"
        });

        // The router raises an audit persistence exception instead of trying "backup".
        await Assert.ThrowsAsync<RoutingAuditPersistenceException>(() => host.Router.GenerateResponseAsync("summarization", "x"));
        // Only the primary request reached the server, which shows the fallback was never sent.
        Assert.Equal(["primary"], server.Requests.Select(r => (string?)r.Body["model"]));
    }

    /// <summary>The provider the scout's candidates name, known once the test connected its server.</summary>
    private sealed class ScoutRoute
    {
        /// <summary>
        /// Stays empty until the test connects its server and stores the provider name AddSource
        /// returns.
        /// </summary>
        public string Provider { get; set; } = "";
    }

    /// <summary>
    /// Supplies three fixed candidates; "Nowhere" scores highest but is never connected, so it
    /// cannot be used.
    /// </summary>
    private sealed class ScoutCandidates(ScoutRoute route) : IModelScoutCandidateSource
    {
        /// <summary>
        /// route.Provider is read on each call, so candidates loaded after the host is built carry
        /// the connected provider.
        /// </summary>
        public Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<ModelScoutCandidate>>(
            [
                new() { Provider = "Nowhere", Model = "best", CapabilityScore = 99, EstimatedCostUsd = 0m },
                new() { Provider = route.Provider, Model = "scout-pick", CapabilityScore = 80, EstimatedCostUsd = 0m },
                new() { Provider = route.Provider, Model = "runner-up", CapabilityScore = 50, EstimatedCostUsd = 0m }
            ]);
    }

    [Fact]
    public async Task Without_a_pin_model_scout_picks_a_connected_route_and_its_runner_up_backs_it()
    {
        // The scout's pick fails with 503, and every other model echoes its own name back in the
        // answer.
        using var server = new FakeChatServer(body => (string?)body["model"] == "scout-pick"
            ? (503, FakeChatServer.Error("overloaded"))
            : (200, FakeChatServer.Completion("answer from " + (string?)body["model"])));
        var route = new ScoutRoute();
        // The ScoutRoute instance is registered as a singleton so ScoutCandidates receives this
        // same object through its constructor.
        using var host = new RoutingHost(services => services.AddSingleton(route).AddSydeTorModelScout<ScoutCandidates>());
        route.Provider = host.AddSource(server);

        // The answer names runner-up, which shows the fallback taken after scout-pick failed.
        Assert.Equal("answer from runner-up", await host.Router.GenerateResponseAsync("summarization", "x"));

        // The unconnected best candidate is skipped; the receipt-backed runner-up may serve as fallback.
        Assert.Equal(["scout-pick", "runner-up"], server.Requests.Select(r => (string?)r.Body["model"]));
        // Selecting again after the failure names runner-up and still carries the scout's decision
        // receipt.
        var selection = await host.Router.SelectOptimalModelAsync("summarization", "x");
        Assert.Equal((route.Provider, "runner-up"), (selection.Provider, selection.Model));
        Assert.NotNull(selection.ModelScoutDecisionReceipt);
    }

    /// <summary>
    /// Target of the typed call; the reply's lower-case outcome and score keys must map onto these
    /// properties.
    /// </summary>
    private sealed record Verdict(string Outcome, int Score);

    [Fact]
    public async Task A_typed_reply_that_does_not_parse_is_asked_of_the_fallback_route()
    {
        // The primary answers in prose, which cannot parse as a Verdict; the backup answers with
        // valid JSON.
        using var server = new FakeChatServer(body => (200, FakeChatServer.Completion(
            (string?)body["model"] == "primary" ? "I think it passed." : "{\"outcome\":\"pass\",\"score\":2}")));
        using var host = new RoutingHost();
        var provider = host.AddSource(server);
        await host.PinAsync("mission-criterion", provider, "primary", provider, "backup");

        // The typed call succeeds only because the unparsable primary reply sends the request on
        // to the backup route.
        Assert.Equal(new Verdict("pass", 2), await host.Router.GenerateResponseAsync<Verdict>("mission-criterion", "judge"));
        Assert.Equal(["primary", "backup"], server.Requests.Select(r => (string?)r.Body["model"]));
    }

    [Fact]
    public async Task Embeddings_run_only_on_this_device()
    {
        using var host = new RoutingHost();
        // The pin names OpenAI, but no source is connected for this test.
        await host.PinAsync("text-embedding", "OpenAI", "text-embedding-3-small");

        // The call returns a result object instead of throwing.
        var result = await host.Router.GenerateEmbeddingAsync("text-embedding", "hello");

        // The refusal shows up as Success false with an explanatory message.
        Assert.False(result.Success);
        Assert.Contains("does not run on this device", result.ErrorMessage);
    }
}
