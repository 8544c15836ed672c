/*
 * Routes requests through Claude Code in print mode. The prompt goes in on standard input as text
 * and the answer comes back as plain text on standard output, so the tool reports no token usage.
 * Claude Code keeps its own sign-in, which the project cannot read; a signed-out tool fails its
 * run, and so the Settings card's check.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Infrastructure;
using SydeTor.LlmRouting.ProviderPacks;

namespace SydeTor.LlmRouting.Providers;

public sealed class ClaudeCodeLlmProvider : SubscriptionCliLlmProviderBase
{
    private static readonly SubscriptionCliProviderPack CliPack = ProviderPackCatalog.GetRequired("ClaudeCode").SubscriptionCli!;

    private readonly IOptions<SubscriptionCliProviderOptions> _options;

    public ClaudeCodeLlmProvider(
        IOptions<SubscriptionCliProviderOptions> options,
        ISubscriptionCliProcessRunner runner,
        ILogger<ClaudeCodeLlmProvider> logger,
        IProviderReadinessStore? readinessStore = null)
        : base(options, runner, logger, readinessStore)
    {
        _options = options;
    }

    public override string ProviderName => "ClaudeCode";
    protected override string CommandName => CliPack.Command;
    protected override SubscriptionCliExecutableOptions ExecutableOptions => _options.Value.ClaudeCode;
    protected override IReadOnlyList<string> BuiltInModels => CliPack.BuiltInModels;

    protected override (bool Available, string Detail) ProbeSubscriptionSessionWithoutCli()
        => (true, "Claude Code checks its own sign-in when it runs; if it is signed out, run `claude /login` once in a terminal.");

    protected override SubscriptionCliProcessRequest BuildRequest(
        string executable,
        string prompt,
        string routerModel,
        string normalizedCliModel,
        Dictionary<string, object?>? executionSettings)
        => StandardInputRequest(CliPack, executable, prompt, routerModel, normalizedCliModel, executionSettings);
}
