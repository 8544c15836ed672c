/*
 * Runs a single agent turn once the host reports it has started, so the run never delays startup.
 * StartAsync only registers OnStarted on ApplicationStarted. The callback validates settings,
 * honours the Enabled switch, logs the provider and model with only whether a key is set, and
 * hands RunAsync to the thread pool. RunAsync resolves the runtime in its own async scope, sends
 * the configured prompt, and logs either the reply or the failure. Nothing tracks the background
 * task, so StopAsync returns at once without waiting for it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SydeTor.Agent;

/// <summary>
/// IHostedService that, after the host has started, runs one conversational turn through
/// <see cref="IAgentRuntime"/>. Set Agent:Enabled to false to skip the run.
/// </summary>
public sealed class AgentLifecycleService : IHostedService
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IOptions<AgentSettings> _settings;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<AgentLifecycleService> _logger;

    public AgentLifecycleService(
        IHostApplicationLifetime lifetime,
        IOptions<AgentSettings> settings,
        IServiceScopeFactory scopeFactory,
        IHostEnvironment environment,
        ILogger<AgentLifecycleService> logger)
    {
        _lifetime = lifetime;
        _settings = settings;
        _scopeFactory = scopeFactory;
        _environment = environment;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The callback fires only after every hosted service has started; if startup is cancelled
        // before then, OnStarted never runs.
        _lifetime.ApplicationStarted.Register(OnStarted);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void OnStarted()
    {
        // Validation runs before the Enabled check, so it applies even when the startup run is
        // skipped.
        AgentSettingsValidator.Validate(_settings.Value, _environment, _logger);

        if (!_settings.Value.Enabled)
        {
#pragma warning disable CA1848 // Startup, one-time infrequent logging
            _logger.LogInformation("Agent runtime is disabled (Agent:Enabled=false); skipping startup run.");
#pragma warning restore CA1848
            return;
        }

        _logger.LogInformation(
            "Agent starting: LLM={Provider} model={Model} (ApiKey configured={HasKey})",
            _settings.Value.ModelSelector.Provider,
            _settings.Value.ModelSelector.Model,
            !string.IsNullOrWhiteSpace(_settings.Value.ModelSelector.ApiKey));

        // Run off the critical path so the host fully starts before the agent begins.
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            // A hosted service lives as a singleton, so a scope is created here to resolve the
            // runtime and its scoped dependencies; disposing it at the end releases them.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var runtime = scope.ServiceProvider.GetRequiredService<IAgentRuntime>();

            // With AgentRuntime, a blank Prompt (the default) makes RespondAsync throw
            // ArgumentException, which is caught and logged below.
            var response = await runtime.RespondAsync(new AgentTurnRequest(_settings.Value.Prompt)).ConfigureAwait(false);

#pragma warning disable CA1848 // Server runs response once at startup; infrequent logging
            _logger.LogInformation("Agent completed. Response:{NewLine}{Response}", Environment.NewLine, response);
#pragma warning restore CA1848
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here; it faults the discarded task instead of being
            // logged.
            _logger.LogError(ex, "Agent run failed.");
        }
    }
}
