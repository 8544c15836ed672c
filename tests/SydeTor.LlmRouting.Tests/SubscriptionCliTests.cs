/*
 * Runs the Grok and Gemini CLI providers through a RoutingHost whose
 * SubscriptionCliProviderOptions point at shell scripts written into a temp folder, so no real
 * tool or account is used. xUnit builds a new instance for each test, so each test gets its own
 * folder. The constructor writes sign-in files there and points GROK_HOME and GEMINI_CLI_HOME at
 * it, and Dispose restores the earlier values. Each test builds a router with Host, then either
 * routes through it or takes a concrete provider with Provider<T>, and checks answers, token
 * counts, failures, model discovery or the tool-use adapter.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Infrastructure;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.Tests;

/// <summary>
/// The subscription CLI providers as AddSydeTorLlmRouting registers them, each run against a small
/// shell script standing in for the installed tool and a temp folder holding its cached sign-in.
/// </summary>
public sealed class SubscriptionCliTests : IDisposable
{
    // Answers like the tools: grok reads the prompt file ($2) and names the model ($6); gemini
    // reads standard input. "refuse" and "sleep" in a prompt make the tool refuse or hang;
    // "uncached" makes it report its cached-token count as null.
    private const string GrokScript = """
        #!/bin/sh
        if [ "$1" = "models" ]; then echo '{"models":[{"id":"grok-4-fast","context_window":256000},{"id":"grok-code-1"}]}'; exit 0; fi
        prompt=$(cat "$2")
        case "$prompt" in
          *refuse*) echo '{"stopReason":"refusal"}';;
          *sleep*) sleep 5;;
          *uncached*) printf '{"text":"echo: %s","usage":{"input_tokens":12,"output_tokens":3,"cached_input_tokens":null}}\n' "$prompt";;
          *) printf '{"text":"echo: %s (%s)","usage":{"input_tokens":12,"output_tokens":3}}\n' "$prompt" "$6";;
        esac
        """;
    /// <summary>
    /// Gemini's script prints a plain text line before its JSON, so the answers asserted below show
    /// the provider finding the JSON after that line. The model name arrives as $4.
    /// </summary>
    private const string GeminiScript = """
        #!/bin/sh
        prompt=$(cat)
        echo 'Loaded cached credentials.'
        case "$prompt" in
          *uncached*) printf '{"response":"gemini: %s","stats":{"models":{"m":{"tokens":{"prompt":7,"candidates":2,"cached":null}}}}}\n' "$prompt";;
          *) printf '{"response":"gemini: %s (%s)","stats":{"models":{"m":{"tokens":{"prompt":7,"candidates":2}}}}}\n' "$prompt" "$4";;
        esac
        """;

    private readonly string _directory = Directory.CreateTempSubdirectory("sydetor-cli-").FullName;
    /// <summary>
    /// The earlier values, null when unset, are kept so Dispose can put them back; passing null to
    /// SetEnvironmentVariable removes the variable.
    /// </summary>
    private readonly string? _grokHome = Environment.GetEnvironmentVariable("GROK_HOME");
    private readonly string? _geminiHome = Environment.GetEnvironmentVariable("GEMINI_CLI_HOME");

    public SubscriptionCliTests()
    {
        Directory.CreateDirectory(Path.Combine(_directory, "grok-home"));
        // The failure test deletes this file so the provider sees a signed-out tool.
        File.WriteAllText(Path.Combine(_directory, "grok-home", "auth.json"), """{"access_token":"t","refresh_token":"r"}""");
        Directory.CreateDirectory(Path.Combine(_directory, ".gemini"));
        File.WriteAllText(Path.Combine(_directory, ".gemini", "oauth_creds.json"), "{}");
        Environment.SetEnvironmentVariable("GROK_HOME", Path.Combine(_directory, "grok-home"));
        // Gemini's home is the temp folder itself, with its credentials under .gemini, while
        // Grok's home is the grok-home subfolder.
        Environment.SetEnvironmentVariable("GEMINI_CLI_HOME", _directory);
    }

    private RoutingHost Host(int? maximumOutputCharacters = null)
    {
        // The provider runs Grok here, and the first test checks the folder is empty afterwards.
        // CreateDirectory returns the existing folder when Host is called twice in one test.
        var work = Directory.CreateDirectory(Path.Combine(_directory, "work")).FullName;
        var (grok, gemini) = (Script("grok", GrokScript), Script("gemini", GeminiScript));
        return new RoutingHost(services => services.Configure<SubscriptionCliProviderOptions>(o =>
        {
            o.GrokCli.ExecutablePath = grok;
            o.GrokCli.WorkingDirectory = work;
            o.GeminiCli.ExecutablePath = gemini;
            o.MaximumOutputCharacters = maximumOutputCharacters ?? o.MaximumOutputCharacters;
        }));
    }

    private string Script(string name, string text)
    {
        var path = Path.Combine(_directory, name);
        // LF endings and a final newline keep /bin/sh from reading a carriage return into the
        // shebang or the last command.
        File.WriteAllText(path, text.ReplaceLineEndings("\n") + "\n");
        // Owner read, write and execute let the provider start the script directly;
        // File.SetUnixFileMode is not supported on Windows, so these tests need a Unix-like
        // system.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Single throws unless exactly one registered ILlmProvider has the type T.
    /// </summary>
    private static T Provider<T>(RoutingHost host) => host.Services.GetServices<ILlmProvider>().OfType<T>().Single();

    [Fact]
    public async Task A_pinned_grok_cli_route_runs_the_installed_tool_and_reads_its_answer_and_usage()
    {
        using var host = Host();
        // Pinning the summarization route to GrokCli makes the router use that provider and model.
        await host.PinAsync("summarization", "GrokCli", "grok-cli:grok-4-fast");

        // The script echoes $6, so "(grok-4-fast)" shows the model id reaching the tool without
        // its "grok-cli:" prefix.
        Assert.Equal("echo: hello (grok-4-fast)", await host.Router.GenerateResponseAsync("summarization", "hello"));

        // The prompt file lived only for the run.
        Assert.Empty(Directory.GetFiles(Path.Combine(_directory, "work")));
        // Called on the provider directly, not through the router; 7 and 2 are the prompt and
        // candidates counts in the script's stats.
        var gemini = await Provider<GeminiCliLlmProvider>(host).GenerateResponseAsync("hi", "gemini-cli:gemini-2.5-pro");
        Assert.Equal(("gemini: hi (gemini-2.5-pro)", 7, 2), (gemini.Content, gemini.InputTokens, gemini.OutputTokens));
    }

    [Fact]
    public async Task A_cli_answer_whose_usage_has_a_null_count_is_still_answered()
    {
        using var host = Host();

        // The uncached branch prints no model, so the text has no parentheses, and the null cached
        // count must not stop 12 and 3 from being read.
        var grok = await Provider<GrokCliLlmProvider>(host).GenerateResponseAsync("uncached", "grok-cli:default");
        Assert.Equal((true, "echo: uncached", 12, 3), (grok.Success, grok.Content, grok.InputTokens, grok.OutputTokens));
        var gemini = await Provider<GeminiCliLlmProvider>(host).GenerateResponseAsync("uncached", "gemini-cli:default");
        Assert.Equal((true, "gemini: uncached", 7, 2), (gemini.Success, gemini.Content, gemini.InputTokens, gemini.OutputTokens));
    }

    [Fact]
    public async Task A_cli_call_fails_on_a_refusal_a_missing_sign_in_or_its_time_limit()
    {
        using var host = Host();
        var grok = Provider<GrokCliLlmProvider>(host);

        var refused = await grok.GenerateResponseAsync("please refuse", "grok-cli:default");
        // The refusal output has no text, only stopReason, which the provider turns into this
        // failure message.
        Assert.Equal((false, "Grok Build CLI declined the request (refusal)."), (refused.Success, refused.ErrorMessage));

        // A one-second limit against the script's five-second sleep, reported as a transient
        // failure.
        var slow = await grok.GenerateResponseAsync("sleep", "grok-cli:default", new Dictionary<string, object> { ["timeout_seconds"] = 1 });
        Assert.True(slow is { Success: false, IsTransient: true }, slow.ErrorMessage);

        // Deleted last, because every later Grok call in this test would fail without it; the
        // failed call also records NotAuthenticated for GrokCli in the readiness store.
        File.Delete(Path.Combine(_directory, "grok-home", "auth.json"));
        var signedOut = await grok.GenerateResponseAsync("hello", "grok-cli:default");
        Assert.Contains("grok login", signedOut.ErrorMessage);
        Assert.Equal(ProviderReadinessState.NotAuthenticated, host.Services.GetRequiredService<IProviderReadinessStore>().TryGet("GrokCli")?.State);
    }

    [Fact]
    public async Task Model_discovery_lists_the_tools_models_and_refuses_a_cut_off_listing()
    {
        using (var host = Host())
        {
            var catalog = await Provider<GrokCliLlmProvider>(host).GetModelCatalogAsync();
            // Ids from the "models" subcommand come back with the "grok-cli:" prefix and in the
            // tool's order.
            Assert.Equal(["grok-cli:grok-4-fast", "grok-cli:grok-code-1"], catalog.Models);
            Assert.Contains("grok-cli:grok-code-1", await Provider<GrokCliLlmProvider>(host).GetAvailableModelsAsync());
        }

        // A 20-character cap cuts the models JSON short, and discovery throws instead of returning
        // a partial list; the cap is set per host, so a second host is built.
        using var cut = Host(maximumOutputCharacters: 20);
        await Assert.ThrowsAsync<InvalidDataException>(() => Provider<GrokCliLlmProvider>(cut).GetModelCatalogAsync());
    }

    [Fact]
    public async Task The_cli_tool_use_adapter_answers_only_tool_free_text_turns()
    {
        using var host = Host();
        var toolUse = ((IToolUseProviderSource)Provider<GrokCliLlmProvider>(host)).ToolUseProvider!;
        var request = new ChatToolUseRequest
        {
            Model = "grok-cli:grok-4-fast",
            Messages = [new ChatMessage(ChatRole.User, [new TextPart("hello")])],
            DisableToolCalls = true,
            Options = new LlmRouterOptions { DisableFallback = true, OverrideProvider = "GrokCli", OverrideModel = "grok-cli:grok-4-fast", MaxTokens = 100 }
        };

        var answer = await toolUse.ChatAsync(request, CancellationToken.None);
        Assert.Equal(("echo: hello (grok-4-fast)", ChatStopReason.EndTurn), (answer.Text, answer.StopReason));

        // The same request with tools allowed returns a failed result with the Error stop reason
        // instead of throwing.
        var withTools = await toolUse.ChatAsync(request with { DisableToolCalls = false }, CancellationToken.None);
        Assert.False(withTools.Success);
        Assert.Equal(ChatStopReason.Error, withTools.StopReason);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GROK_HOME", _grokHome);
        Environment.SetEnvironmentVariable("GEMINI_CLI_HOME", _geminiHome);
        // An IOException during cleanup is ignored so it cannot fail a test that passed.
        try { Directory.Delete(_directory, recursive: true); } catch (IOException) { }
    }
}
