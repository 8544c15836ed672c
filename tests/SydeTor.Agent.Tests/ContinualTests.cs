/*
 * End-to-end tests of the continual agent as AddSydeTorContinualAgent registers it, with the model
 * replaced by FakeChatServer, the executor by FixedOutputExecutor and the audit route by
 * PinnedAuditRoute. An objective is started or joined through the processor and processed once
 * under a worker name, and then its status and stored output are read back from the store. The
 * audit reply the fake server returns decides whether the objective completes or is scheduled for
 * retry. Audit and Start are also used by the store and acceptance rule tests.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Tests;

/// <summary>Pins the independent delivery audit to the fake server's provider, as a host's route authority does.</summary>
internal sealed class PinnedAuditRoute : IContinualAcceptanceRouteAuthority
{
    /// <summary>
    /// Provider name the route forces; it stays empty until a test sets it from the host.
    /// </summary>
    public string Provider { get; set; } = "";

    public Task<LlmRouterOptions> AuthorizeAsync(
        ContinualAcceptanceRequest request, string functionType, string prompt, LlmRouterOptions options, CancellationToken ct)
    {
        // Works on a clone so the caller's options stay unchanged; provider and model are pinned
        // and fallback is turned off so the audit goes to the fake server and not another
        // provider.
        var pinned = options.Clone();
        pinned.OverrideProvider = Provider;
        pinned.OverrideModel = "m";
        pinned.DisableFallback = true;
        return Task.FromResult(pinned);
    }
}

/// <summary>An executor that answers every continuation with a fixed final output.</summary>
internal sealed class FixedOutputExecutor(string output) : IContinualObjectiveExecutor
{
    /// <summary>
    /// Number of ExecuteAsync calls; it is a field so Interlocked can take it by ref.
    /// </summary>
    public int Runs;
    /// <summary>
    /// Equal to the ExecutorKey Start uses, so objectives started there are run by this executor.
    /// </summary>
    public string ExecutorKey => "fixed";

    public Task<ContinualObjectiveExecutionResult> ExecuteAsync(
        ContinualObjectiveExecutionRequest request, IContinualObjectiveExecutionReporter reporter, CancellationToken ct = default)
    {
        Interlocked.Increment(ref Runs);
        return Task.FromResult(new ContinualObjectiveExecutionResult(output));
    }
}

public sealed class ContinualRegistrationTests
{
    /// <summary>
    /// Builds an audit reply with the contract's fields; a null disposition is still written as a
    /// JSON null field rather than left out.
    /// </summary>
    internal static string Audit(string verdict, string? disposition) => new JsonObject
    {
        ["verdict"] = verdict,
        ["reason"] = "Checked against the objective.",
        ["evidenceReferences"] = new JsonArray(),
        ["observedReceiptReferences"] = new JsonArray(),
        ["hostDisposition"] = disposition,
    }.ToJsonString();

    /// <summary>The continual agent as AddSydeTorContinualAgent registers it, with an in-memory store, the executor and the route pinned to the server.</summary>
    private static AgentHost ContinualHost(FakeChatServer server, FixedOutputExecutor executor, PinnedAuditRoute route)
    {
        var host = new AgentHost(server, services =>
        {
            services.AddSydeTorContinualAgent();
            // Registered after AddSydeTorContinualAgent, so these replacements are the ones
            // GetRequiredService resolves.
            services.AddSingleton<IContinualObjectiveStore, InMemoryContinualObjectiveStore>();
            services.AddSingleton<IContinualObjectiveExecutor>(executor);
            services.AddSingleton<IContinualAcceptanceRouteAuthority>(route);
        });
        // Set after the host is built, since ProviderName is known only once the fake server's
        // provider is registered.
        route.Provider = host.ProviderName;
        return host;
    }

    /// <summary>
    /// Each call gets a fresh idempotency key, so each start creates a new objective unless a test
    /// copies the key to join.
    /// </summary>
    internal static ContinualObjectiveStart Start(string text) => new()
    {
        Surface = "tests",
        PartitionKey = "partition-1",
        IdempotencyKey = Guid.NewGuid().ToString("N"),
        ConversationId = "conversation-1",
        ExecutorKey = "fixed",
        ObjectiveText = text,
        ObjectiveSummary = "Test objective",
        Authority = ContinualObjectiveAuthority.UserRequested("user-1"),
    };

    [Fact]
    public async Task AddSydeTorContinualAgent_runs_an_objective_and_completes_it_on_a_delivered_audit()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text(Audit("delivered", "completed"))));
        var route = new PinnedAuditRoute();
        var executor = new FixedOutputExecutor("Paris is the capital of France.");
        using var host = ContinualHost(server, executor, route);
        using var scope = host.Services.CreateScope();
        var processor = scope.ServiceProvider.GetRequiredService<IContinualObjectiveProcessor>();

        // The question completes on its first run: one executor call, the output stored, and the
        // objective text sent in an audit request.
        var objective = await processor.StartOrJoinAsync(Start("What is the capital of France?"));
        var result = await processor.ProcessAsync(objective.Id, "worker-1");

        Assert.Equal(ContinualObjectiveProcessDisposition.Processed, result.Disposition);
        Assert.Equal(ContinualObjectiveStatus.Completed, result.Status);
        Assert.True(result.Executed);
        Assert.Equal(1, executor.Runs);
        var stored = await scope.ServiceProvider.GetRequiredService<IContinualObjectiveStore>().GetAsync(objective.Id);
        Assert.Equal(ContinualObjectiveStatus.Completed, stored!.Status);
        Assert.Equal("Paris is the capital of France.", stored.LastOutput);
        Assert.Contains(server.Requests, r => r.ToJsonString().Contains("What is the capital of France?"));
    }

    [Fact]
    public async Task A_retry_audit_schedules_the_objective_and_it_becomes_due_again()
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text(Audit("retry", null))));
        var route = new PinnedAuditRoute();
        var executor = new FixedOutputExecutor("I will look into it.");
        using var host = ContinualHost(server, executor, route);
        using var scope = host.Services.CreateScope();
        var processor = scope.ServiceProvider.GetRequiredService<IContinualObjectiveProcessor>();
        var store = scope.ServiceProvider.GetRequiredService<IContinualObjectiveStore>();

        var objective = await processor.StartOrJoinAsync(Start("Write the release notes for version 2."));
        var first = await processor.ProcessAsync(objective.Id, "worker-1");
        Assert.Equal(ContinualObjectiveStatus.RetryScheduled, first.Status);

        var stored = await store.GetAsync(objective.Id);
        // One second past the scheduled attempt, the objective is listed as due.
        var due = await store.GetDueAsync(stored!.NextAttemptAtUtc!.Value.AddSeconds(1), 10);
        Assert.Contains(due, d => d.Id == objective.Id);

        // Stopping sets the objective to Idle, after which nothing is due even an hour ahead.
        Assert.True(await processor.StopAsync(objective.Id));
        Assert.Equal(ContinualObjectiveStatus.Idle, (await store.GetAsync(objective.Id))!.Status);
        Assert.Empty(await store.GetDueAsync(DateTimeOffset.UtcNow.AddHours(1), 10));
    }
}
