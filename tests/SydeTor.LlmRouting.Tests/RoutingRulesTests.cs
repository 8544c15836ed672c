/*
 * Tests the routing building blocks directly instead of going through a full router call. They
 * cover model-scout ranking, the effort policy's output estimate, the decision selector talking to
 * a local decision service over HTTP, the lane selector's memory rule for a LAN Ollama node,
 * failure classification, and the JSON settings file. Most tests build only the services they need
 * from a fresh ServiceCollection or construct the class directly. The settings test writes a
 * temporary file and removes it, along with its ".lock" file, in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.LlmRouting.Decisions;
using SydeTor.LlmRouting.Decisions;
using SydeTor.LlmRouting.Routing;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.Tests;

public sealed class RoutingRulesTests
{
    /// <summary>
    /// Five candidates that differ in capability, cost, tool support, locality and availability, so
    /// each scout rule has a case to exclude or prefer.
    /// </summary>
    private sealed class Candidates : IModelScoutCandidateSource
    {
        public Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<ModelScoutCandidate>>(
            [
                new() { Provider = "OpenAI", Model = "big", CapabilityScore = 90, EstimatedCostUsd = 0.05m, SupportsToolUse = true, ReliabilityScore = 0.9m },
                new() { Provider = "OpenAI", Model = "small", CapabilityScore = 60, EstimatedCostUsd = 0.001m, SupportsToolUse = true, ReliabilityScore = 0.9m },
                new() { Provider = "Claude", Model = "no-tools", CapabilityScore = 95, EstimatedCostUsd = 0.01m, SupportsToolUse = false },
                new() { Provider = "Ollama", Model = "local", CapabilityScore = 50, EstimatedCostUsd = 0m, IsLocal = true, SupportsToolUse = true },
                new() { Provider = "Gemini", Model = "down", CapabilityScore = 99, IsAvailable = false, SupportsToolUse = true }
            ]);
    }

    [Fact]
    public async Task Model_scout_rules_out_unfit_candidates_and_ranks_by_tier()
    {
        var services = new ServiceCollection();
        services.AddSydeTorModelScout<Candidates>();
        using var provider = services.BuildServiceProvider();
        var scout = provider.GetRequiredService<IModelScout>();

        // The frontier pick with tool use is big: no-tools scores 95 but lacks tools, and down
        // scores 99 but is unavailable.
        var frontier = await scout.RecommendAsync(new ModelScoutRecommendationRequest { FunctionType = "agent-chat", Tier = ModelScoutTier.Frontier, RequiresToolUse = true });
        Assert.Equal("big", frontier.Selected!.Candidate.Model);
        Assert.False(frontier.Ranked.Single(r => r.Candidate.Model == "no-tools").IsEligible);
        Assert.False(frontier.Ranked.Single(r => r.Candidate.Model == "down").IsEligible);

        // Economy must not pick big, whose 0.05 cost is the highest of the eligible candidates.
        var economy = await scout.RecommendAsync(new ModelScoutRecommendationRequest { FunctionType = "agent-chat", Tier = ModelScoutTier.Economy, RequiresToolUse = true });
        Assert.NotEqual("big", economy.Selected!.Candidate.Model);

        // LocalOnly privacy must choose the Ollama candidate marked IsLocal.
        var local = await scout.RecommendAsync(new ModelScoutRecommendationRequest { FunctionType = "agent-chat", PrivacyClass = LlmPrivacyClass.LocalOnly });
        Assert.Equal("local", local.Selected!.Candidate.Model);

        // A minimum of 100 is above every score, the top being 99, so nothing is selected.
        var none = await scout.RecommendAsync(new ModelScoutRecommendationRequest { FunctionType = "agent-chat", MinimumCapabilityScore = 100 });
        Assert.Null(none.Selected);
        // Ranked still lists every candidate, each marked ineligible.
        Assert.All(none.Ranked, r => Assert.False(r.IsEligible));
    }

    [Fact]
    public void A_high_effort_variant_scales_its_output_estimate_even_when_its_latency_was_measured()
    {
        // The variant carries a measured latency of 1200 ms and an output multiplier of 1.5.
        var high = new ModelScoutEffortVariantEvidence("high", EstimatedLatencyMs: 1200m, ReasoningOutputMultiplier: 1.5m);

        // 333 × 1.5 = 499.5, which the policy must turn into 500; a measured latency does not
        // switch the multiplier off.
        Assert.Equal(500, ModelScoutEffortPolicy.EffectiveEstimatedOutputTokens(333, high));
    }

    [Fact]
    public async Task Registered_decisions_ask_the_local_decision_service_and_map_its_choice_back()
    {
        // Port 0 asks the system for a free port; the probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        JsonObject? sent = null;
        // Serves a single request: it records the posted body and replies with a fixed answer.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            sent = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject;
            // The reply answers the question "selection" with choice worker-b.
            var reply = Encoding.UTF8.GetBytes("{\"answers\":{\"selection\":{\"choice\":\"worker-b\",\"confidence\":0.8}}}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        });

        var services = new ServiceCollection();
        services.AddSydeTorDecisions();
        using var provider = services.BuildServiceProvider();
        var selector = provider.GetRequiredService<ModelDecisionSelector>();
        // Provider "ollama" on loopback over plain HTTP, which this provider accepts.
        var connection = new DecisionConnection { Provider = "ollama", Endpoint = $"http://127.0.0.1:{port}/v1/systemone", Model = "nimble" };

        var chosen = await selector.SelectAsync(connection, "Summarise the log",
        [
            new ModelDecisionCandidate("worker-a", "Ollama", "a", "Fast small model"),
            new ModelDecisionCandidate("worker-b", "Ollama", "b", "Careful larger model")
        ]);
        // Awaiting the server task guarantees that sent has been assigned before it is read.
        await serving;

        // The chosen id worker-b maps back to its model "b".
        Assert.Equal("b", chosen.Model);
        Assert.Equal("nimble", (string?)sent!["model"]);
        Assert.Equal("Summarise the log", (string?)sent["state"]);
        // Each candidate's description is sent as a criterion keyed by the candidate id.
        Assert.Equal("Careful larger model", (string?)sent["questions"]!["selection"]!["criteria"]!["worker-b"]);

        // A remote decision provider refuses a plain HTTP endpoint before sending anything.
        await Assert.ThrowsAsync<InvalidOperationException>(() => selector.SelectAsync(connection with { Provider = "system-one" }, "task",
            [new ModelDecisionCandidate("x", "r", "m", "d"), new ModelDecisionCandidate("y", "r", "n", "e")]));
    }

    [Fact]
    public void A_picked_model_on_a_lan_ollama_node_is_not_held_to_this_machines_free_memory()
    {
        // The catalog says this model needs 48 GB.
        var catalog = new ModelCatalogDocument { Models = [new ModelCatalogEntry { Provider = "Ollama", Model = "llama3:70b", RequiredMemoryGb = 48 }] };
        // Builds a request with an explicit override and one enabled, authenticated, local model
        // that has 16 GB free.
        LaneRouteSelectionResult Pick(string provider) => new LaneRouteSelector().Select(
            new LaneRouteSelectionRequest { Lane = LlmWorkLane.Chat, ExplicitOverride = new(provider, "llama3:70b") },
            catalog,
            [new LaneAvailableModel { Provider = provider, Model = "llama3:70b", IsEnabled = true, IsAuthenticated = true, IsLocal = true, AvailableMemoryGb = 16 }]);

        // For plain "Ollama", 48 GB needed against 16 GB free blocks the route by policy.
        Assert.Equal(LaneRouteFailureKind.PolicyBlocked, Pick("Ollama").FailureKind);
        // The same model on "Ollama:desk" passes and is the only candidate, so the local memory
        // check is skipped.
        Assert.Equal(("Ollama:desk", "llama3:70b"), Pick("Ollama:desk").Candidates.Select(c => (c.Provider, c.Model)).Single());
    }

    /// <summary>
    /// The 429 cases are told apart by wording, quota against rate limit, and the 400 cases by a
    /// context-length message.
    /// </summary>
    [Theory]
    [InlineData("HTTP 401: invalid api key", LlmFailureCategory.AuthInvalid)]
    [InlineData("HTTP 429: slow down", LlmFailureCategory.RateLimit)]
    [InlineData("HTTP 429: You exceeded your current quota", LlmFailureCategory.QuotaExhausted)]
    [InlineData("HTTP 400: This model's maximum context length is 8192 tokens", LlmFailureCategory.ContextOverflow)]
    [InlineData("HTTP 400: bad field", LlmFailureCategory.InvalidRequest)]
    [InlineData("HTTP 404: model not found", LlmFailureCategory.ModelNotFound)]
    [InlineData("HTTP 503: overloaded", LlmFailureCategory.ProviderError)]
    [InlineData("the request timed out", LlmFailureCategory.Timeout)]
    public void Error_policy_sorts_provider_failures(string message, LlmFailureCategory expected)
        => Assert.Equal(expected, LlmErrorPolicy.Classify(message));

    [Fact]
    public void Error_policy_keeps_a_known_category_from_the_exception_chain()
    {
        // The category carried by an inner provider exception wins over the outer exception's
        // message.
        var inner = new LlmProviderHttpException(LlmFailureCategory.ContentPolicy, "blocked");
        Assert.Equal(LlmFailureCategory.ContentPolicy, LlmErrorPolicy.Classify(new InvalidOperationException("wrapped", inner)));
        // A 403 status on an HttpRequestException classifies as an invalid credential.
        Assert.Equal(LlmFailureCategory.AuthInvalid, LlmErrorPolicy.Classify(new HttpRequestException("denied", null, HttpStatusCode.Forbidden)));
    }

    [Fact]
    public async Task Settings_file_guards_user_pins_and_conditional_writes()
    {
        // A unique temporary path keeps test runs from sharing a settings file.
        var path = Path.Combine(Path.GetTempPath(), "sydetor-settings-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var settings = new JsonFileLlmSettingsProvider(path);
            var pinned = new LlmFunctionPreference { FunctionType = "agent-chat", PreferredProvider = "OpenAI", PreferredModel = "gpt-5" };
            // A write made with user-pinned authority is accepted.
            Assert.True(await settings.SetFunctionPreferenceAsync(pinned, FunctionPreferenceWriteAuthority.UserPinned));

            // An automatic write may not change a user's pin, and may not delete it.
            var automatic = new LlmFunctionPreference { FunctionType = "agent-chat", PreferredProvider = "Claude", PreferredModel = "claude-haiku" };
            // A write with the default authority is refused because it would change the user's
            // pin.
            Assert.False(await settings.SetFunctionPreferenceAsync(automatic));
            Assert.False(await settings.DeleteFunctionPreferenceAsync("agent-chat"));
            // The upper-case lookup still finds the pin, so function types match regardless of
            // case.
            var stored = await settings.GetFunctionPreferenceAsync("AGENT-CHAT");
            Assert.Equal(("OpenAI", "gpt-5", LlmPreferenceAuthors.User), (stored!.PreferredProvider, stored.PreferredModel, stored.UpdatedBy));

            // A conditional write against an old version is refused and reports what is stored now.
            var stale = FunctionPreferenceVersion.Capture("agent-chat", null);
            // A stale conditional write is rejected, and the result reports what is stored now.
            var conflict = await settings.TrySetExactFunctionPreferenceAsync(automatic, FunctionPreferenceWriteAuthority.UserPinned, stale);
            Assert.Equal(FunctionPreferenceConditionalWriteStatus.Conflict, conflict.Status);
            Assert.Equal("OpenAI", conflict.Current!.PreferredProvider);
            // A version captured from the stored preference matches, so the same write is applied.
            var current = FunctionPreferenceVersion.Capture("agent-chat", stored);
            var applied = await settings.TrySetExactFunctionPreferenceAsync(automatic, FunctionPreferenceWriteAuthority.UserPinned, current);
            Assert.True(applied.Applied);

            // A fallback needs both halves.
            Assert.False(await settings.SetFunctionPreferenceAsync(new LlmFunctionPreference
            {
                FunctionType = "summarization", PreferredProvider = "OpenAI", PreferredModel = "gpt-5", FallbackProvider = "Claude"
            }));

            // The file is shared: a second instance reads what the first wrote.
            Assert.Equal("Claude", (await new JsonFileLlmSettingsProvider(path).GetFunctionPreferenceAsync("agent-chat"))!.PreferredProvider);
        }
        finally
        {
            // File.Delete ignores a missing file, so cleanup works even if an assertion failed
            // before anything was written.
            File.Delete(path);
            File.Delete(path + ".lock");
        }
    }
}
