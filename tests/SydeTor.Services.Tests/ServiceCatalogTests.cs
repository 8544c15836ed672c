/*
 * Builds the service catalog the way AddSydeTorServices wires it, over a SqliteServiceStore and a
 * JsonFileCredentialStore in a per-test temp folder. An HttpListener on a free loopback port acts
 * as the remote API. The tests add services, list and search them, make an authenticated HTTP call
 * and check what is stored and returned. They also cover calls that must fail, and a
 * RequireReadBaseline store refusing a stale save.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Services;
using SydeTor.Services.Abstractions;
using SydeTor.Services.Credentials;
using SydeTor.Services.Sqlite;

// The tests take loopback ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeTor.Services.Tests;

/// <summary>The catalog as the program wires it: AddSydeTorServices over a SqliteServiceStore on a temp file.</summary>
public sealed class ServiceCatalogTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "services-" + Guid.NewGuid().ToString("n"));

    public ServiceCatalogTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would stop the folder from
        // being deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_stored_http_service_is_listed_selected_and_called_through_its_adapter()
    {
        using var listener = StartListener(out var baseUrl);
        // The API answers exactly one request and records its method, path with query and
        // X-Api-Key header. It returns that string through the task awaited further down.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var seen = $"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} key={context.Request.Headers["X-Api-Key"]}";
            // The body repeats the secret so the test can see it masked in the call's output.
            var body = Encoding.UTF8.GetBytes("sunny; echoed key s3cret-key");
            context.Response.StatusCode = 200;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return seen;
        });

        var services = new ServiceCollection();
        services.AddSingleton<IServiceStore>(new SqliteServiceStore(new SqliteServiceStoreOptions { DatabasePath = Path.Combine(_dir, "services.db") }));
        services.AddSingleton<ICredentialStore>(new JsonFileCredentialStore(Path.Combine(_dir, "credentials.json")));
        services.AddSydeTorServices();
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var catalog = scope.ServiceProvider.GetRequiredService<IServiceCatalog>();
        // The catalog comes from a scope and is initialised before any other call.
        await catalog.InitializeAsync();

        await catalog.AddAsync(new ServiceDefinition
        {
            Name = "weather_api",
            Kind = ServiceKind.Http,
            Description = "Current weather for a city",
            WhenToUse = "When someone asks about the weather or a forecast",
            Config = new()
            {
                ["baseUrl"] = baseUrl,
                ["path"] = "v1/weather/{city}",
                ["query"] = "units=metric",
                ["authScheme"] = "header",
                ["authName"] = "X-Api-Key",
            },
        }, secret: "s3cret-key");
        await catalog.AddAsync(new ServiceDefinition { Name = "stock_quotes", Kind = ServiceKind.Http, Description = "Share prices", Config = new() { ["baseUrl"] = baseUrl } });

        var listed = await catalog.ListAsync();
        var selected = await catalog.SearchAsync("what is the weather in Paris", limit: 1);
        // The city argument fills {city} in the path, and the leftover days argument is appended
        // after the configured query, giving /v1/weather/Paris?units=metric&days=3.
        var result = await catalog.CallAsync(selected[0].Name, new Dictionary<string, object?> { ["city"] = "Paris", ["days"] = 3 });

        Assert.Equal(new[] { "stock_quotes", "weather_api" }, listed.Select(s => s.Name));
        Assert.Equal("weather_api", Assert.Single(selected).Name);
        // The secret is kept under a credential reference equal to the service name, and the
        // database file must not contain its text.
        Assert.Equal("weather_api", listed.Single(s => s.Name == "weather_api").CredentialRef);
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(_dir, "services.db")));
        Assert.Equal("GET /v1/weather/Paris?units=metric&days=3 key=s3cret-key", await serving);
        Assert.True(result.Ok, result.Error);
        Assert.Equal("sunny; echoed key [redacted]", result.Output);
    }

    [Fact]
    public async Task Calls_report_missing_disabled_and_unadapted_services_as_failures()
    {
        var store = new SqliteServiceStore(new SqliteServiceStoreOptions { DatabasePath = Path.Combine(_dir, "services.db") });
        await using var _ = store;
        // An empty adapter list means no kind has an adapter, so the enabled Mcp service still
        // cannot be called.
        var catalog = new ServiceCatalog(store, []);
        await catalog.AddAsync(new ServiceDefinition { Name = "off", Kind = ServiceKind.Http, Enabled = false });
        await catalog.AddAsync(new ServiceDefinition { Name = "mcp", Kind = ServiceKind.Mcp });

        var missing = await catalog.CallAsync("nope", new Dictionary<string, object?>());
        var disabled = await catalog.CallAsync("off", new Dictionary<string, object?>());
        // "MCP" finds the service named mcp, and "OFF" below clashes with off, because names are
        // compared without regard to case.
        var unadapted = await catalog.CallAsync("MCP", new Dictionary<string, object?>());

        Assert.False(missing.Ok);
        Assert.Contains("not found", missing.Error);
        Assert.Contains("disabled", disabled.Error);
        Assert.Contains("No adapter", unadapted.Error);
        await Assert.ThrowsAsync<InvalidOperationException>(() => catalog.AddAsync(new ServiceDefinition { Name = "OFF" }));
    }

    [Fact]
    public async Task A_baseline_store_refuses_to_overwrite_a_change_made_elsewhere()
    {
        // Two stores on one file, each requiring that a save match what it last read.
        var options = new SqliteServiceStoreOptions { DatabasePath = Path.Combine(_dir, "services.db"), RequireReadBaseline = true };
        await using var first = new SqliteServiceStore(options);
        await using var second = new SqliteServiceStore(options);
        await first.SaveAsync(new ServiceDefinition { Id = "s1", Name = "notes" });

        var mine = await first.GetAsync("s1");
        // Id lookups ignore case too.
        var theirs = await second.GetAsync("S1");
        theirs!.Description = "changed elsewhere";
        await second.SaveAsync(theirs);
        mine!.Description = "my change";

        // first read s1 before second changed it, so first's save is refused and the other change
        // is kept.
        await Assert.ThrowsAsync<InvalidOperationException>(() => first.SaveAsync(mine));
        // A new id whose name differs from an existing one only in case is rejected by the
        // database itself.
        await Assert.ThrowsAsync<Microsoft.Data.Sqlite.SqliteException>(() => first.SaveAsync(new ServiceDefinition { Id = "s2", Name = "NOTES" }));
        Assert.Equal("changed elsewhere", (await first.GetByNameAsync("notes"))!.Description);
    }

    private static HttpListener StartListener(out string baseUrl)
    {
        // A TcpListener on port 0 finds a free port, which is released for HttpListener to bind;
        // HttpListener prefixes must end with a slash.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        return listener;
    }
}
