/*
 * Runs the Claude Code and Codex CLI providers against small shell scripts written into a
 * temporary folder, which also serves as CODEX_HOME. Host points the providers at those scripts,
 * or at paths that do not exist. The tests pin routes and call the router or the providers
 * directly. They then check the arguments each tool received, the removal of Codex's answer file,
 * the recorded usage and the connectivity messages. The constructor and Dispose change and restore
 * a process-wide environment variable, which relies on this assembly running its tests one at a
 * time.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Tests;

/// <summary>The Claude Code and Codex CLI providers as AddSydeTorLlmRouting registers them, each run against a shell script standing in for the tool.</summary>
public sealed class ClaudeCodexCliTests : IDisposable
{
    // claude answers on standard output with its arguments; codex writes its answer to the
    // --output-last-message file and its usage as JSON events on standard output.
    private const string ClaudeScript = """
        #!/bin/sh
        prompt=$(cat)
        printf 'claude: %s [%s]\n' "$prompt" "$*"
        """;
    /// <summary>
    /// The loop finds the path given after --output-last-message. For the prompt "silent" no answer
    /// file is written. Either way, the script prints two JSON events reporting 9 input, 4 cached
    /// and 2 output tokens.
    /// </summary>
    private const string CodexScript = """
        #!/bin/sh
        prompt=$(cat)
        args="$*"
        while [ $# -gt 0 ]; do [ "$1" = "--output-last-message" ] && out="$2"; shift; done
        [ "$prompt" = "silent" ] || printf 'codex: %s [%s]' "$prompt" "$args" > "$out"
        echo '{"type":"thread.started"}'
        echo '{"type":"turn.completed","usage":{"input_tokens":9,"cached_input_tokens":4,"output_tokens":2}}'
        """;

    private readonly string _directory = Directory.CreateTempSubdirectory("sydetor-cli-").FullName;
    /// <summary>
    /// Kept so Dispose can restore whatever CODEX_HOME held before the test.
    /// </summary>
    private readonly string? _codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");

    public ClaudeCodexCliTests()
    {
        // An auth.json under CODEX_HOME lets the Codex connectivity check pass; the second test
        // deletes it to get the sign-in message.
        File.WriteAllText(Path.Combine(_directory, "auth.json"), "{}");
        Environment.SetEnvironmentVariable("CODEX_HOME", _directory);
    }

    private RoutingHost Host(bool installed = true)
    {
        // Codex's working directory, where its answer file is written during a run.
        var work = Directory.CreateDirectory(Path.Combine(_directory, "work")).FullName;
        var (claude, codex) = installed ? (Script("claude", ClaudeScript), Script("codex", CodexScript)) : ("/nowhere/claude", "/nowhere/codex");
        return new RoutingHost(services => services.Configure<SubscriptionCliProviderOptions>(o =>
        {
            o.ClaudeCode.ExecutablePath = claude;
            o.CodexCli.ExecutablePath = codex;
            o.CodexCli.WorkingDirectory = work;
        }));
    }

    private string Script(string name, string text)
    {
        var path = Path.Combine(_directory, name);
        // Line endings are forced to LF so sh can run the script whatever the source's line
        // endings. The owner-execute bit makes the file runnable. SetUnixFileMode is not supported
        // on Windows, so these tests need a Unix system.
        File.WriteAllText(path, text.ReplaceLineEndings("\n") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// The null-forgiving lookup relies on RoutingHost registering the subscription CLI providers
    /// under these names.
    /// </summary>
    private static ILlmProvider Provider(RoutingHost host, string name) => host.Services.GetRequiredService<ILlmProviderRegistry>().GetProvider(name)!;

    [Fact]
    public async Task Pinned_claude_code_and_codex_routes_run_the_tools_with_their_pack_arguments_and_read_answer_and_usage()
    {
        using var host = Host();
        await host.PinAsync("summarization", "ClaudeCode", "claude-code:sonnet");
        await host.PinAsync("classification", "CodexCli", "default"); // as Settings' "Use this" saves it: the tool picks

        // The pinned model claude-code:sonnet reaches the tool as --model sonnet, without its
        // prefix.
        Assert.Equal("claude: hello [-p --input-format text --output-format text --model sonnet]",
            await host.Router.GenerateResponseAsync("summarization", "hello"));
        var work = Path.Combine(_directory, "work");
        var codex = await host.Router.GenerateResponseAsync("classification", "hi");
        // Pinned as default, Codex gets no --model argument. Its answer file gets a word-character
        // suffix inside the working directory, and the script reads the prompt from standard
        // input.
        Assert.Matches(@$"^codex: hi \[-c approval_policy='never' exec --cd {work} --skip-git-repo-check --sandbox read-only --json --output-last-message {work}/sydetor-codex-answer-\w+\.txt -\]$", codex);

        // The answer file lived only for the run; Codex's reported usage is recorded.
        Assert.Empty(Directory.GetFiles(work));
        var usage = host.Usage.Records.Single(r => r.Provider == "CodexCli");
        // Input is 9 here, not 9 plus the 4 cached tokens.
        Assert.Equal((9, 2), (usage.InputTokens, usage.OutputTokens));
    }

    [Fact]
    public async Task The_cards_check_finds_no_tool_that_is_missing_and_codex_fails_without_sign_in_or_answer_file()
    {
        // Paths under /nowhere do not exist, so both tools should be reported as missing.
        using (var missing = Host(installed: false))
        {
            Assert.Contains("`claude` was not found", (await Provider(missing, "ClaudeCode").TestConnectivityAsync()).message);
            Assert.False((await Provider(missing, "CodexCli").TestConnectivityAsync()).success);
        }

        using var host = Host();
        Assert.True((await Provider(host, "CodexCli").TestConnectivityAsync()).success);
        // With no answer file written, the provider reports an empty answer instead of using the
        // JSON events on standard output.
        Assert.Equal("`codex` returned no answer.", (await Provider(host, "CodexCli").GenerateResponseAsync("silent", "codex-cli:default")).ErrorMessage);
        File.Delete(Path.Combine(_directory, "auth.json"));
        Assert.Contains("codex login", (await Provider(host, "CodexCli").TestConnectivityAsync()).message);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CODEX_HOME", _codexHome);
        // A failed cleanup is ignored so it cannot fail a test that already passed.
        try { Directory.Delete(_directory, recursive: true); } catch (IOException) { }
    }
}
