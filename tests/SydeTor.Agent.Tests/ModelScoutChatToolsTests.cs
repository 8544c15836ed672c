/*
 * Checks that the Model Scout chat tools are set up the way the program sets them up, then calls
 * those tools through the capability catalog. Each test builds an AgentHost with in-memory audit
 * and policy stores and starts every hosted service. Only then does it look up tools by id. The
 * tests check the store objects after each call, because the tools write to these same instances.
 * The audit store can be switched to throw on every append, which tests the path where the intent
 * receipt cannot be written.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.Tests;

public sealed class ModelScoutChatToolsTests
{
    /// <summary>Composed as the program composes it: routing, Model Scout, the catalog, then AddModelScoutChatTools.</summary>
    private static AgentHost Compose(FakeChatServer server, ModelScoutStores stores, bool withPolicyStore = true) => new(server, services =>
    {
        services.AddSingleton<ILlmRoutingAuditStore>(stores.Audit);
        // When withPolicyStore is false, no IRoutingPolicyStore is registered at all, and the
        // startup-failure test depends on that gap.
        if (withPolicyStore) services.AddSingleton<IRoutingPolicyStore>(stores.Policy);
        // Model Scout gets NoScoutCandidates, whose LoadCandidatesAsync returns an empty list for
        // every request.
        services.AddSydeTorModelScout<NoScoutCandidates>();
        // TryAddSingleton adds InMemoryCapabilityCatalog only if no catalog is registered yet; the
        // first test asserts that this concrete type is the one resolved.
        services.TryAddSingleton<ICapabilityCatalog, InMemoryCapabilityCatalog>();
        services.AddModelScoutChatTools();
    });

    /// <summary>
    /// Starts every hosted service before the catalog is read, because the tests expect tools to be
    /// present only after startup.
    /// </summary>
    private static async Task<ICapabilityCatalog> StartAsync(AgentHost host)
    {
        // Services start one after another in registration order. The first exception ends the
        // loop and passes out unchanged, so a failed start reaches the caller of StartAsync.
        foreach (var hosted in host.Services.GetServices<IHostedService>()) await hosted.StartAsync(CancellationToken.None);
        return host.Services.GetRequiredService<ICapabilityCatalog>();
    }

    /// <summary>
    /// Looks the tool up by id and invokes it with the given input. The test fails unless the
    /// result is exactly of type T, because IsType does not accept subclasses.
    /// </summary>
    private static async Task<T> CallAsync<T>(ICapabilityCatalog catalog, string toolId, object input)
        => Assert.IsType<T>(await catalog.Get(toolId)!.Invoke(input, CancellationToken.None));

    [Fact]
    public async Task AddModelScoutChatTools_fills_the_programs_catalog_and_status_reports_the_saved_routes()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("unused")));
        var stores = new ModelScoutStores();
        using var host = Compose(server, stores);
        // The preference is saved before startup, so the status call has to report a route that
        // already existed in settings rather than one the tools created.
        await host.Services.GetRequiredService<ILlmSettingsProvider>().SetFunctionPreferenceAsync(new LlmFunctionPreference
        {
            FunctionType = "summarization", PreferredProvider = host.ProviderName, PreferredModel = "m",
        });

        var catalog = await StartAsync(host);
        var status = await CallAsync<CoreScoutStatusResult>(catalog, "model-scout.status", new CoreScoutStatusRequest());

        Assert.IsType<InMemoryCapabilityCatalog>(catalog);
        // Exactly ten tools are expected under ModelScoutChatTools.OwnerId; adding or removing a
        // tool changes this count.
        Assert.Equal(10, catalog.GetForAgent(ModelScoutChatTools.OwnerId).Count);
        Assert.Contains(status.Routes, r => r.FunctionType == "summarization" && r.Provider == host.ProviderName && r.Model == "m");
        // The embedding route is a fixed compatibility pin, always shown.
        Assert.Contains(status.Routes, r => r.FunctionType == "text-embedding" && r.FixedCompatibilityPin);
        // The default host control is the unavailable one.
        Assert.False(status.HostControlsAvailable);
        // The fake server got no chat request, so neither registration nor the status call asked a
        // model anything.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Without_a_required_store_startup_fails_and_no_tool_is_registered()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("unused")));
        using var host = Compose(server, new ModelScoutStores(), withPolicyStore: false);

        // With the policy store missing, the test expects startup to end in
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => StartAsync(host));
        // The catalog resolved after the failed start still holds no tools.
        Assert.Empty(host.Services.GetRequiredService<ICapabilityCatalog>().All());
    }

    [Fact]
    public async Task Set_policy_saves_the_policy_and_pairs_its_change_receipt_with_the_intent()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("unused")));
        var stores = new ModelScoutStores();
        using var host = Compose(server, stores);
        var catalog = await StartAsync(host);

        var result = await CallAsync<CoreScoutCommandResult>(catalog, "model-scout.set-policy",
            new CoreScoutPolicyRequest { MonthlyCloudBudgetUsd = 20m, SpeedWeight = 80m });

        // The result message is passed to Assert.True, so a refusal shows its reason in the test
        // output.
        Assert.True(result.Success, result.Message);
        var saved = await stores.Policy.GetAsync();
        Assert.Equal(20m, saved.MonthlyCloudBudgetUsd);
        Assert.Equal(80m, saved.ModelScoutSpeedWeight);
        // Giving a weight alone is expected to turn on UseCustomModelScoutWeights.
        Assert.True(saved.UseCustomModelScoutWeights);
        var rows = stores.Audit.Entries.ToArray();
        // The intent receipt comes first and the change receipt second, in the queue's append
        // order.
        Assert.Equal(["control-requested", "policy-changed"], rows.Select(r => r.EventKind));
        // Both rows carry one correlation id, which is what pairs the change with the intent.
        Assert.Single(rows.Select(r => r.CorrelationId).Distinct());
    }

    [Fact]
    public async Task Rejected_controls_leave_state_unchanged_and_an_unwritable_receipt_stops_the_command()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text("unused")));
        var stores = new ModelScoutStores();
        using var host = Compose(server, stores);
        var catalog = await StartAsync(host);
        var settings = host.Services.GetRequiredService<ILlmSettingsProvider>();

        // A pin without a model is refused after its intent receipt; both rows share one correlation.
        var pin = await CallAsync<CoreScoutCommandResult>(catalog, "model-scout.pin-route",
            new CoreScoutPinRequest { FunctionType = "summarization", Provider = host.ProviderName });
        // The pin names a provider but no model, so it is refused.
        Assert.False(pin.Success);
        // No preference was saved for summarization.
        Assert.Null(await settings.GetFunctionPreferenceAsync("summarization"));
        // Two rows are still written for the refused pin: the intent receipt and one more.
        Assert.Equal(2, stores.Audit.Entries.Count);
        Assert.Single(stores.Audit.Entries.Select(r => r.CorrelationId).Distinct());

        // Out-of-range weights are refused and the stored policy stays as it was.
        var policy = await CallAsync<CoreScoutCommandResult>(catalog, "model-scout.set-policy",
            new CoreScoutPolicyRequest { CostWeight = 150m });
        Assert.False(policy.Success);
        // A cost weight of 150 is refused, and the store still equals RoutingPolicy.Default, so no
        // partial write happened.
        Assert.Equal(RoutingPolicy.Default, await stores.Policy.GetAsync());

        // When the intent receipt cannot be stored the command does not run at all.
        stores.Audit.FailAppends = true;
        // The test expects the tool to surface the failed receipt as InvalidOperationException,
        // not as the store's IOException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.Get("model-scout.set-policy")!
            .Invoke(new CoreScoutPolicyRequest { MonthlyCloudBudgetUsd = 5m }, CancellationToken.None));
        // The budget is still null, so set-policy never reached the policy store.
        Assert.Null((await stores.Policy.GetAsync()).MonthlyCloudBudgetUsd);
    }
}

/// <summary>Host-owned stores the program supplies for Model Scout, kept in memory.</summary>
internal sealed class ModelScoutStores
{
    /// <summary>
    /// Compose registers these same instances, so each test reads exactly what the tools wrote.
    /// </summary>
    public MemoryAuditStore Audit { get; } = new();
    public MemoryPolicyStore Policy { get; } = new();
}

internal sealed class MemoryAuditStore : ILlmRoutingAuditStore
{
    /// <summary>
    /// ConcurrentQueue keeps append order, and the tests compare that order directly.
    /// </summary>
    public ConcurrentQueue<LlmRoutingAuditEntry> Entries { get; } = new();
    public bool FailAppends { get; set; }

    public Task AppendAsync(LlmRoutingAuditEntry entry, CancellationToken ct = default)
    {
        // The store throws before it enqueues, so a failed append leaves Entries unchanged.
        if (FailAppends) throw new IOException("disk full");
        Entries.Enqueue(entry);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the newest entries first, up to query.Limit, and uses no other query field. For
    /// example, entries A, B, C with a limit of 2 return C, B.
    /// </summary>
    public Task<IReadOnlyList<LlmRoutingAuditEntry>> QueryAsync(LlmRoutingAuditQuery query, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<LlmRoutingAuditEntry>>(Entries.Reverse().Take(query.Limit).ToList());
}

internal sealed class MemoryPolicyStore : IRoutingPolicyStore
{
    /// <summary>
    /// The store starts with RoutingPolicy.Default under the revision "initial", and tests compare
    /// against that default.
    /// </summary>
    private RoutingPolicySnapshot _current = new(RoutingPolicy.Default, "initial");

    public Task<RoutingPolicy> GetAsync(CancellationToken ct = default) => Task.FromResult(_current.Policy);

    public Task SetAsync(RoutingPolicy policy, CancellationToken ct = default)
    {
        // An unconditional write always gets a new random revision, so any earlier snapshot stops
        // matching.
        _current = new(policy, Guid.NewGuid().ToString("N"));
        return Task.CompletedTask;
    }

    public Task<RoutingPolicySnapshot> GetSnapshotAsync(CancellationToken ct = default) => Task.FromResult(_current);

    /// <summary>
    /// This is a conditional write. It applies when the current revision matches the expected
    /// snapshot, or already equals mutationRevision, which means the same mutation is being
    /// repeated.
    /// </summary>
    public Task<RoutingPolicyConditionalWriteResult> TrySetAsync(RoutingPolicy policy, RoutingPolicySnapshot expected, string mutationRevision, CancellationToken ct = default)
    {
        // Worked example: the current revision is "r1". A write expecting "r1" with mutation "m1"
        // applies, and the current revision becomes "m1". Repeating it with "r1"/"m1" applies
        // again, because the current revision equals "m1". Another write expecting "r1" with "m2"
        // gets Conflict, along with the current policy and "m1".
        if (_current.MutationRevision != expected.MutationRevision && _current.MutationRevision != mutationRevision)
            return Task.FromResult(new RoutingPolicyConditionalWriteResult(RoutingPolicyConditionalWriteStatus.Conflict, _current.Policy, _current.MutationRevision));
        _current = new(policy, mutationRevision);
        return Task.FromResult(new RoutingPolicyConditionalWriteResult(RoutingPolicyConditionalWriteStatus.Applied, policy, mutationRevision));
    }
}

/// <summary>
/// Candidate source that always returns an empty list, so Model Scout has no candidate models to
/// consider.
/// </summary>
internal sealed class NoScoutCandidates : IModelScoutCandidateSource
{
    public Task<IReadOnlyList<ModelScoutCandidate>> LoadCandidatesAsync(ModelScoutRecommendationRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<ModelScoutCandidate>>([]);
}
