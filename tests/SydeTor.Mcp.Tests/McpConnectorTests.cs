/*
 * Starts an in-process MCP server on a loopback port picked by the system. The server publishes
 * the two TestServerTools tools. An McpConnectorManager resolved from a DI container connects to
 * it over http and streamable-http, and to a Python script over stdio. xUnit calls InitializeAsync
 * before each test and DisposeAsync after it, so every test gets a fresh server and manager. The
 * tests cover listing and calling tools, credential redaction, tool errors, refused options and
 * failed connects; two more classes check OAuth authorization validation and the Codex TOML edit.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using SydeTor.Mcp.Core;
using SydeTor.Mcp.Abstractions;
using SydeTor.Mcp.ExternalClients;
using SydeTor.Mcp.Models;
using SydeTor.Mcp.OAuth;

// The tests take loopback ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeTor.Mcp.Tests;

/// <summary>
/// The server publishes these static methods as tools; echo's parameter name becomes part of its
/// input schema.
/// </summary>
[McpServerToolType]
public sealed class TestServerTools
{
    [McpServerTool(Name = "echo"), Description("Echoes the message back.")]
    public static string Echo(string message) => "echo: " + message;

    /// <summary>
    /// The thrown exception is expected to reach the client as an error result, not as an
    /// exception.
    /// </summary>
    [McpServerTool(Name = "fail"), Description("Always fails.")]
    public static string Fail() => throw new InvalidOperationException("tool blew up");
}

public sealed class McpConnectorTests : IAsyncLifetime
{
    private WebApplication _server = null!;
    private ServiceProvider _services = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system choose a free port; the real address is read from Urls once the
        // server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddMcpServer().WithHttpTransport().WithTools<TestServerTools>();
        _server = builder.Build();
        _server.MapMcp("/mcp");
        await _server.StartAsync();
        // The path must match the MapMcp route.
        _url = _server.Urls.First() + "/mcp";

        // Registered the way the program registers it.
        _services = new ServiceCollection().AddLogging()
            .AddSingleton<IMcpConnectorManager, McpConnectorManager>()
            .BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The client side is disposed before the server it talks to.
        await _services.DisposeAsync();
        await _server.DisposeAsync();
    }

    /// <summary>
    /// A singleton, so every call within a test goes through the same manager and its connections.
    /// </summary>
    private IMcpConnectorManager Manager => _services.GetRequiredService<IMcpConnectorManager>();

    [Fact]
    public async Task Connects_over_http_lists_tools_and_calls_one()
    {
        var id = await Manager.ConnectAsync(new McpConnectorOptions { Name = "test", TransportType = "http", Url = _url });

        var tools = await Manager.ListToolsAsync(id);
        var result = await Manager.InvokeToolAsync(id, "echo", new Dictionary<string, object> { ["message"] = "hi" });

        // Order sorts the names so the check does not depend on the order in which the server
        // lists them.
        Assert.Equal(["echo", "fail"], tools.Select(t => t.Name).Order());
        Assert.Contains("message", tools.Single(t => t.Name == "echo").InputSchemaJson);
        Assert.False(result.IsError);
        Assert.Equal("echo: hi", result.Content);
        var connection = Assert.Single(await Manager.GetConnectionsAsync());
        // ToolCount 2 matches the two tools in TestServerTools.
        Assert.Equal((id, true, 2), (connection.ConnectionId, connection.IsConnected, connection.ToolCount));
    }

    [Fact]
    public async Task Connects_over_stdio_lists_tools_and_calls_one()
    {
        // Needs python3 on the PATH and the script copied next to the test assembly.
        var id = await Manager.ConnectAsync(new McpConnectorOptions
        {
            Name = "stdio-echo",
            TransportType = "stdio",
            Command = "python3",
            Arguments = [Path.Combine(AppContext.BaseDirectory, "stdio_echo_server.py")],
        });

        var tools = await Manager.ListToolsAsync(id);
        var result = await Manager.InvokeToolAsync(id, "echo", new Dictionary<string, object> { ["message"] = "over a pipe" });

        Assert.Equal("echo", Assert.Single(tools).Name);
        Assert.Equal("echo: over a pipe", result.Content);
        await Manager.DisconnectAsync(id);
    }

    [Fact]
    public async Task Credentials_are_redacted_from_tool_results()
    {
        const string key = "sk-test-123456";
        var id = await Manager.ConnectAsync(new McpConnectorOptions { Name = "keyed", TransportType = "streamable-http", Url = _url, ApiKey = key });

        // The key is also sent Base64-encoded, and both forms must come back replaced.
        var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(key));

        var result = await Manager.InvokeToolAsync(id, "echo", new Dictionary<string, object> { ["message"] = $"{key} {base64}" });

        Assert.Equal("echo: [REDACTED] [REDACTED]", result.Content);
    }

    [Fact]
    public async Task Tool_errors_come_back_as_error_results_and_bad_ids_throw()
    {
        var id = await Manager.ConnectAsync(new McpConnectorOptions { Name = "test", TransportType = "http", Url = _url });

        // Neither a throwing tool nor an unknown tool name raises here; both return IsError
        // results.
        var failed = await Manager.InvokeToolAsync(id, "fail");
        var unknownTool = await Manager.InvokeToolAsync(id, "no-such-tool");

        Assert.True(failed.IsError);
        Assert.True(unknownTool.IsError);
        // An id the manager never issued throws, and after DisconnectAsync the disconnected id is
        // treated the same way.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manager.ListToolsAsync(Guid.NewGuid()));
        await Manager.DisconnectAsync(id);
        Assert.Empty(await Manager.GetConnectionsAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manager.InvokeToolAsync(id, "echo"));
    }

    /// <summary>
    /// Each row breaks one rule: an unknown transport, a relative URL, a non-HTTP scheme, or stdio
    /// without a command. None may leave a connection behind.
    /// </summary>
    [Theory]
    [InlineData("carrier-pigeon", null, null, typeof(NotSupportedException))]
    [InlineData("http", "/relative/path", null, typeof(ArgumentException))]
    [InlineData("sse", "ftp://127.0.0.1/mcp", null, typeof(ArgumentException))]
    [InlineData("stdio", null, null, typeof(ArgumentException))]
    public async Task Invalid_options_are_refused_before_anything_connects(string transport, string? url, string? command, Type expected)
    {
        var error = await Record.ExceptionAsync(() => Manager.ConnectAsync(
            new McpConnectorOptions { Name = "bad", TransportType = transport, Url = url, Command = command }));

        Assert.IsType(expected, error);
        Assert.Empty(await Manager.GetConnectionsAsync());
    }

    [Fact]
    public async Task A_failed_connect_leaves_no_connection_behind()
    {
        // Opening and stopping a listener on port 0 gives a loopback port that now has no
        // listener, so the connect fails; CallTimeout bounds how long it tries.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await Assert.ThrowsAnyAsync<Exception>(() => Manager.ConnectAsync(new McpConnectorOptions
        {
            Name = "gone",
            TransportType = "streamable-http",
            Url = $"http://127.0.0.1:{port}/mcp",
            CallTimeout = TimeSpan.FromSeconds(5),
        }));
        Assert.Empty(await Manager.GetConnectionsAsync());
    }

    /// <summary>
    /// Each failing row passes every earlier check and breaks exactly one of them, in order:
    /// response type, code challenge method, a repeated scope, then a resource other than the last
    /// argument. The last row shows that scope order does not matter and gives null.
    /// </summary>
    [Theory]
    [InlineData("token", "S256", "context.read", "https://data.example/mcp", "unsupported_response_type")]
    [InlineData("code", "plain", "context.read", "https://data.example/mcp", "invalid_request")]
    [InlineData("code", "S256", "context.read context.read", "https://data.example/mcp", "invalid_scope")]
    [InlineData("code", "S256", "context.read profile.access", "https://other.example/mcp", "invalid_target")]
    [InlineData("code", "S256", "profile.access context.read", "https://data.example/mcp", null)]
    public void OAuth_authorization_requests_are_checked_in_order(string responseType, string method, string scope, string resource, string? expected)
    {
        const string challenge = "E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM";

        Assert.Equal(expected, RemoteDataSourceContract.ValidateAuthorization(
            responseType, method, challenge, scope, resource, "https://data.example/mcp"));
    }
}

public sealed class CodexTomlConfigFormatTests
{
    [Fact]
    public void Updating_a_server_keeps_its_other_sub_tables()
    {
        const string before = "[mcp_servers.docs]\ncommand = \"old\"\nargs = []\n\n[mcp_servers.docs.tools.search]\nenabled = true\n";

        // Upsert replaces the docs server's command while the tools.search sub-table and its
        // enabled line stay in the output.
        var edit = new CodexTomlConfigFormat().Upsert(before, "docs", new McpServerLaunchEntry("new"), McpClientConfigTextStyle.Default);

        Assert.Equal(McpClientConfigEditOutcome.Changed, edit.Outcome);
        Assert.Contains("[mcp_servers.docs.tools.search]\nenabled = true", edit.Content);
    }
}
