/*
 * Runs an app agent against the service catalog as the program registers it. SearchingRouter, a
 * DispatchProxy, answers the model calls. On its first call it asks for the
 * catalog_search_services tool; once a tool result is in the messages, it replies "Found "
 * followed by that result. One HTTP service is added to the catalog first, so the run's summary
 * passes only if the tool was offered, ran, and its result reached the router. The vibes engine
 * and the service store each use their own SQLite file in a temporary folder.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Sqlite;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Agents;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Tests;

/// <summary>An app agent's run with the service catalog as the program registers it (AddSydeTorServices into the capability catalog).</summary>
public sealed class AgentServiceCatalogToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vibes-agent-catalog-").FullName;

    public void Dispose()
    {
        // Deleting can fail with IOException; the test ignores it so Dispose never throws.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Agent_run_offers_the_catalog_search_and_its_summary_holds_the_services_it_found()
    {
        // The proxy is registered as ILlmRouter, so every model call in the run goes through
        // SearchingRouter.Invoke.
        await using var provider = new ServiceCollection()
            .AddSingleton(DispatchProxy.Create<ILlmRouter, SearchingRouter>())
            .AddVibesEngine(o => o.DatabasePath = Path.Combine(_dir, "vibes.db"))
            .AddSingleton<ICapabilityCatalog, InMemoryCapabilityCatalog>()
            .AddSingleton<IServiceStore>(new SqliteServiceStore(new SqliteServiceStoreOptions { DatabasePath = Path.Combine(_dir, "services.db") }))
            .AddSydeTorServices()
            .BuildServiceProvider();
        // Hosted services are started by hand because no host is running.
        foreach (var hosted in provider.GetServices<IHostedService>()) await hosted.StartAsync(default);
        using var scope = provider.CreateScope();
        // The catalog is resolved from the same scope the runner is resolved from. The single
        // service added is the one the summary must name.
        await scope.ServiceProvider.GetRequiredService<IServiceCatalog>().AddAsync(new ServiceDefinition
        {
            Name = "Rain Forecast", Kind = ServiceKind.Http, Description = "Tomorrow's weather for a town",
        });
        var vibes = provider.GetRequiredService<IVibeService>();
        await vibes.InitializeAsync();
        // The app is built offline, so creating it makes no model call. The agent is then added
        // and saved.
        var app = (await vibes.CreateAppOfflineAsync("a to-do list for my chores")).App!;
        app.Agents.Add(new VibeAgent { Name = "Scout", Instruction = "Find a weather service." });
        app = await vibes.SaveAppAsync(app);

        var result = await scope.ServiceProvider.GetRequiredService<IVibeAgentRunner>().RunAsync(app.Id, app.Agents[0].Id);

        Assert.True(result.Ok, result.Summary);
        Assert.Contains("Rain Forecast", result.Summary);
    }

    /// <summary>A router whose model searches the catalog for "weather" and then answers with the tool's result; it serves nothing else.</summary>
    public class SearchingRouter : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Any member other than ChatWithToolsAsync throws, so an unexpected model call fails
            // the test. The request is read from the method's second argument.
            if (method?.Name != nameof(ILlmRouter.ChatWithToolsAsync)) throw new NotSupportedException();
            var request = (ChatToolUseRequest)args![1]!;
            // If the tool was not offered, ToolCalls is empty and the reply text says so, so the
            // summary will not contain the service name.
            return Task.FromResult(request.Messages.SelectMany(m => m.Parts).OfType<ToolResultPart>().FirstOrDefault() is { } found
                ? new ChatToolUseResponse { Success = true, Text = "Found " + found.Content }
                : new ChatToolUseResponse
                {
                    Success = true,
                    ToolCalls = request.Tools.Where(t => t.Name == "catalog_search_services").Select(t => new ToolUsePart("call-1", t.Name, new JsonObject { ["query"] = "weather" })).ToList(),
                    Text = "No catalog search was offered.",
                });
        }
    }
}
