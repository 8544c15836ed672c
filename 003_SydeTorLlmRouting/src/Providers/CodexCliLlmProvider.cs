/*
 * Routes requests through the Codex CLI's one-shot exec run. The prompt goes in on standard input,
 * the tool writes its last message, the answer, to an output file, and its newline-delimited JSON
 * events on standard output carry the token usage (CodexCliReportedUsage). The tool is launched
 * at its physical path (CodexCliLaunchPath). Sign-in is the auth.json the CLI keeps in CODEX_HOME,
 * else in .codex under the user's home.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Infrastructure;
using SydeTor.LlmRouting.ProviderPacks;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.Providers;

public sealed class CodexCliLlmProvider : SubscriptionCliLlmProviderBase
{
    private static readonly SubscriptionCliProviderPack CliPack = ProviderPackCatalog.GetRequired("CodexCli").SubscriptionCli!;

    private readonly IOptions<SubscriptionCliProviderOptions> _options;

    public CodexCliLlmProvider(
        IOptions<SubscriptionCliProviderOptions> options,
        ISubscriptionCliProcessRunner runner,
        ILogger<CodexCliLlmProvider> logger,
        IProviderReadinessStore? readinessStore = null)
        : base(options, runner, logger, readinessStore)
    {
        _options = options;
    }

    public override string ProviderName => "CodexCli";
    protected override string CommandName => CliPack.Command;
    protected override SubscriptionCliExecutableOptions ExecutableOptions => _options.Value.CodexCli;
    protected override IReadOnlyList<string> BuiltInModels => CliPack.BuiltInModels;

    protected override (bool Available, string Detail) ProbeSubscriptionSessionWithoutCli()
    {
        var home = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        return File.Exists(Path.Combine(home.Trim(), "auth.json"))
            ? (true, "Codex CLI has a cached sign-in.")
            : (false, "Codex CLI has no cached sign-in (~/.codex/auth.json). Run `codex login` in a terminal and sign in.");
    }

    /// <summary>The pack's arguments with the working directory and output file filled in.</summary>
    protected override SubscriptionCliProcessRequest BuildRequest(
        string executable,
        string prompt,
        string routerModel,
        string normalizedCliModel,
        Dictionary<string, object?>? executionSettings)
    {
        var request = StandardInputRequest(CliPack, CodexCliLaunchPath.Resolve(executable) ?? executable, prompt, routerModel, normalizedCliModel, executionSettings);
        var outputPath = Path.Combine(request.WorkingDirectory, $"sydetor-codex-answer-{Guid.NewGuid():N}.txt");
        return request with
        {
            Arguments = request.Arguments
                .Select(argument => argument switch { "{workingDirectory}" => request.WorkingDirectory, "{outputPath}" => outputPath, _ => argument })
                .ToList(),
            OutputPath = outputPath
        };
    }

    /// <summary>Only the output file holds the answer; standard output holds the events.</summary>
    protected override Task<string?> ExtractContentAsync(SubscriptionCliProcessRequest request, SubscriptionCliProcessResult result)
        => File.Exists(request.OutputPath) ? base.ExtractContentAsync(request, result) : Task.FromResult<string?>(null);

    protected override ChatUsage? ReadReportedUsage(SubscriptionCliProcessResult result) => CodexCliReportedUsage.Read(result.StandardOutput);
}
