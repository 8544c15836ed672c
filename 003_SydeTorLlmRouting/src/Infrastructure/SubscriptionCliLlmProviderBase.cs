/*
 * Base of the providers that run a model through a subscription command-line tool the user has
 * installed and signed in to. It finds the tool (the configured path, else its command on PATH),
 * checks the cached sign-in without running the tool, and records the outcome in the readiness
 * store; a provider found not ready is not probed again for a minute unless the caller bypasses
 * that cooldown. A call renders the prompt into the tool's request, runs it through the process
 * runner and reads the answer: a structured error or a non-zero exit fails the call, a timeout
 * fails it as transient. Models are named "prefix:model"; "prefix:default" lets the tool pick.
 * The tools take no images and make no embeddings.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.ProviderPacks;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.Infrastructure;

public abstract class SubscriptionCliLlmProviderBase : ILlmProvider, ILlmModelCatalogProvider, IToolUseProviderSource
{
    private static readonly TimeSpan ReadinessCooldown = TimeSpan.FromMinutes(1);
    private const int MaxErrorChars = 500;

    private readonly ILogger _logger;
    private readonly IProviderReadinessStore? _readinessStore;
    private string? _activeExecutable;

    protected SubscriptionCliLlmProviderBase(
        IOptions<SubscriptionCliProviderOptions> options,
        ISubscriptionCliProcessRunner runner,
        ILogger logger,
        IProviderReadinessStore? readinessStore)
    {
        ProcessRunner = runner;
        _logger = logger;
        _readinessStore = readinessStore;
    }

    public abstract string ProviderName { get; }
    protected abstract string CommandName { get; }
    protected abstract SubscriptionCliExecutableOptions ExecutableOptions { get; }
    protected abstract IReadOnlyList<string> BuiltInModels { get; }
    protected virtual IEnumerable<string> AdditionalKnownModels => [];
    protected ISubscriptionCliProcessRunner ProcessRunner { get; }

    /// <summary>The tool's tool-use adapter, attached when the provider is registered.</summary>
    internal IToolUseProvider? ToolUse { get; set; }
    IToolUseProvider? IToolUseProviderSource.ToolUseProvider => ToolUse;

    /// <summary>Whether the tool's cached sign-in shows a usable session, read without running the tool.</summary>
    protected abstract (bool Available, string Detail) ProbeSubscriptionSessionWithoutCli();

    protected abstract SubscriptionCliProcessRequest BuildRequest(
        string executable,
        string prompt,
        string routerModel,
        string normalizedCliModel,
        Dictionary<string, object?>? executionSettings);

    /// <summary>An error the tool reported inside its output, or null.</summary>
    protected virtual string? CheckStructuredError(SubscriptionCliProcessRequest request, SubscriptionCliProcessResult result) => null;

    /// <summary>The answer: the request's output file when the tool wrote one, else standard output.</summary>
    protected virtual async Task<string?> ExtractContentAsync(SubscriptionCliProcessRequest request, SubscriptionCliProcessResult result)
    {
        var text = request.OutputPath is { } path && File.Exists(path)
            ? await File.ReadAllTextAsync(path).ConfigureAwait(false)
            : result.StandardOutput;
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    protected virtual ChatUsage? ReadReportedUsage(SubscriptionCliProcessResult result) => null;

    public bool SupportsStreaming => false;
    public bool SupportsEmbeddings => false;
    public string DefaultEmbeddingModel => "";

    public bool SupportsModel(string model)
        => string.Equals(SubscriptionCliCatalog.ProviderForModel(model), ProviderName, StringComparison.OrdinalIgnoreCase);

    public bool SupportsVision(string model) => false;

    /// <summary>The tool the last resolution found, else the one it would find now; null when none is installed.</summary>
    public string? TryGetActiveExecutablePath() => Volatile.Read(ref _activeExecutable) ?? ResolveExecutable();

    public virtual Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new LlmModelCatalog(KnownModels(), $"Built-in {SubscriptionCliCatalog.FriendlyProviderName(ProviderName)} models"));

    public Task<List<string>> GetAvailableModelsAsync()
        => Task.FromResult(ExecutableOptions.Enabled && ResolveExecutable() is not null ? KnownModels() : []);

    public Task<LlmResponse> GenerateResponseAsync(string prompt, string model, Dictionary<string, object>? executionSettings = null)
        => RunInferenceAsync(prompt, model, executionSettings!);

    public async Task<LlmResponse> GenerateStreamingResponseAsync(string prompt, string model, Func<string, Task> onChunk, Dictionary<string, object>? executionSettings = null)
    {
        // The tools answer once, so the whole answer is the one chunk.
        var response = await RunInferenceAsync(prompt, model, executionSettings!).ConfigureAwait(false);
        if (response.Success) await onChunk(response.Content).ConfigureAwait(false);
        return response;
    }

    public Task<LlmResponse> GenerateVisionResponseAsync(string prompt, string imageBase64, string model, Dictionary<string, object>? executionSettings = null)
        => Task.FromResult(Failure(model, $"{ProviderName} does not take images.", transient: false, Stopwatch.GetTimestamp()));

    public Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(string text, string model, Dictionary<string, object>? executionSettings = null)
        => Task.FromResult(NoEmbedding(model));

    public Task<List<LlmEmbeddingResponse>> GenerateEmbeddingsAsync(IList<string> texts, string model, Dictionary<string, object>? executionSettings = null)
        => Task.FromResult(texts.Select(_ => NoEmbedding(model)).ToList());

    public async Task<(bool success, string message)> TestConnectivityAsync()
    {
        var resolved = await ResolveAuthenticatedExecutableAsync(false, SubscriptionCliProcessPriority.Foreground, CancellationToken.None,
            bypassReadinessCooldown: true).ConfigureAwait(false);
        if (resolved.Executable is null) return (false, resolved.Detail);
        var response = await GenerateResponseAsync("Reply with OK.", SubscriptionCliCatalog.DefaultModelForProvider(ProviderName) ?? "").ConfigureAwait(false);
        return response.Success ? (true, $"{SubscriptionCliCatalog.FriendlyProviderName(ProviderName)} answered.") : (false, response.ErrorMessage ?? "The tool did not answer.");
    }

    /// <summary>
    /// The installed, signed-in tool, or null with the reason. The outcome is recorded in the
    /// readiness store; a recent not-ready record is answered from the store unless bypassed.
    /// </summary>
    protected Task<(string? Executable, string Detail)> ResolveAuthenticatedExecutableAsync(
        bool forModelDiscovery,
        SubscriptionCliProcessPriority priority,
        CancellationToken cancellationToken,
        bool bypassReadinessCooldown = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!bypassReadinessCooldown
            && _readinessStore?.TryGet(ProviderName, ReadinessCooldown) is { State: not ProviderReadinessState.Ready } recent)
            return Task.FromResult<(string?, string)>((null, recent.Detail ?? $"{ProviderName} is not ready."));

        var source = forModelDiscovery ? "model discovery" : priority == SubscriptionCliProcessPriority.Foreground ? "check" : "inference";
        var executable = ResolveExecutable();
        if (executable is null)
            return Task.FromResult(Record(ProviderReadinessState.NotInstalled, null, source,
                $"`{CommandName}` was not found. Install {SubscriptionCliCatalog.FriendlyProviderName(ProviderName)} or set its executable path."));

        var (available, detail) = ProbeSubscriptionSessionWithoutCli();
        if (!available)
            return Task.FromResult(Record(ProviderReadinessState.NotAuthenticated, executable, source, detail));

        Volatile.Write(ref _activeExecutable, executable);
        return Task.FromResult(Record(ProviderReadinessState.Ready, executable, source, detail));
    }

    protected string GetWorkingDirectory()
        => ExecutableOptions.WorkingDirectory is { } directory && Directory.Exists(directory) ? directory : Path.GetTempPath();

    /// <summary>A run of the pack's one-shot arguments, then its model flag and the model when the call names one, with the prompt on standard input.</summary>
    protected SubscriptionCliProcessRequest StandardInputRequest(SubscriptionCliProviderPack pack, string executable, string prompt, string routerModel,
        string normalizedCliModel, Dictionary<string, object?>? executionSettings)
    {
        var arguments = pack.InferenceArguments.ToList();
        if (!string.IsNullOrWhiteSpace(normalizedCliModel) && pack.ModelArgument is { } flag)
        {
            arguments.Add(flag);
            arguments.Add(normalizedCliModel);
        }

        return new SubscriptionCliProcessRequest(executable, arguments, prompt, GetWorkingDirectory(), GetTimeout(executionSettings),
            null, ProviderName, SubscriptionCliProcessOperation.Inference, SubscriptionCliProcessPriority.Background, routerModel);
    }

    /// <summary>The call's positive "timeout_seconds" setting, else the configured limit.</summary>
    protected TimeSpan GetTimeout(Dictionary<string, object?>? executionSettings)
    {
        if (executionSettings?.TryGetValue("timeout_seconds", out var value) == true && ExecutionSettingValues.ToDouble(value) is > 0 and var seconds)
            return TimeSpan.FromSeconds(seconds);
        return TimeSpan.FromSeconds(Math.Max(1, ExecutableOptions.TimeoutSeconds));
    }

    private async Task<LlmResponse> RunInferenceAsync(string prompt, string model, Dictionary<string, object?>? executionSettings)
    {
        var started = Stopwatch.GetTimestamp();
        if (!ExecutableOptions.Enabled) return Failure(model, "This CLI route is disabled.", transient: false, started);
        var resolved = await ResolveAuthenticatedExecutableAsync(false, SubscriptionCliProcessPriority.Background, CancellationToken.None).ConfigureAwait(false);
        if (resolved.Executable is null) return Failure(model, resolved.Detail, transient: false, started);

        var request = BuildRequest(resolved.Executable, prompt, model, NormalizeModel(model), executionSettings);
        try
        {
            var result = await ProcessRunner.RunAsync(request).ConfigureAwait(false);
            var error = CheckStructuredError(request, result);
            if (error is null && result.ExitCode != 0)
            {
                var detail = string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError;
                error = $"`{CommandName}` exited with code {result.ExitCode}: {Cut(detail.Trim())}";
            }

            if (error is not null) return Failure(model, error, transient: false, started);
            var content = await ExtractContentAsync(request, result).ConfigureAwait(false);
            if (content is null) return Failure(model, $"`{CommandName}` returned no answer.", transient: false, started);
            var usage = ReadReportedUsage(result);
            return new LlmResponse
            {
                Content = content,
                Provider = ProviderName,
                Model = model,
                InputTokens = usage?.InputTokens ?? 0,
                OutputTokens = usage?.OutputTokens ?? 0,
                TotalTokens = (usage?.InputTokens ?? 0) + (usage?.OutputTokens ?? 0),
                UsageMeasurementComplete = usage is not null,
                ResponseTimeMs = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds
            };
        }
        catch (TimeoutException ex)
        {
            return Failure(model, ex.Message, transient: true, started);
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        {
            // The tool could not be started or read; look for it again on the next call.
            _logger.LogWarning(ex, "{Provider} could not run `{Command}`", ProviderName, CommandName);
            Volatile.Write(ref _activeExecutable, null);
            _readinessStore?.Invalidate(ProviderName);
            return Failure(model, ex.Message, transient: false, started);
        }
        finally
        {
            if (request.OutputPath is { } outputPath)
            {
                try { File.Delete(outputPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>"prefix:model" becomes "model"; the provider's default model, or "default" as Settings saves it, becomes "" so the tool picks.</summary>
    private string NormalizeModel(string model)
    {
        var trimmed = model?.Trim() ?? "";
        if (trimmed.Length == 0 || trimmed.Equals("default", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals(SubscriptionCliCatalog.DefaultModelForProvider(ProviderName), StringComparison.OrdinalIgnoreCase))
            return "";
        return SupportsModel(trimmed) ? trimmed[(trimmed.IndexOf(':') + 1)..] : trimmed;
    }

    private List<string> KnownModels()
        => BuiltInModels.Concat(AdditionalKnownModels).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The configured executable when it exists, else the command on PATH (with Windows' launch extensions there).</summary>
    private string? ResolveExecutable()
    {
        var configured = ExecutableOptions.ExecutablePath;
        if (!string.IsNullOrWhiteSpace(configured))
            return File.Exists(configured) ? Path.GetFullPath(configured) : null;

        string[] extensions = OperatingSystem.IsWindows() ? [".exe", ".cmd", ".bat"] : [""];
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(directory.Trim('"'), CommandName + extension);
                if (File.Exists(candidate)) return candidate;
            }
        }

        return null;
    }

    private (string? Executable, string Detail) Record(ProviderReadinessState state, string? executable, string source, string detail)
    {
        _readinessStore?.Record(new ProviderReadinessRecord(ProviderName, state,
            state == ProviderReadinessState.Ready ? KnownModels() : [], DateTime.UtcNow, executable, null, detail, source));
        return (state == ProviderReadinessState.Ready ? executable : null, detail);
    }

    private LlmResponse Failure(string model, string message, bool transient, long started) => new()
    {
        Success = false,
        Provider = ProviderName,
        Model = model,
        ErrorMessage = message,
        IsTransient = transient,
        ResponseTimeMs = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds
    };

    private LlmEmbeddingResponse NoEmbedding(string model) => new()
    {
        Provider = ProviderName,
        Model = model,
        ErrorMessage = $"{ProviderName} makes no embeddings."
    };

    private static string Cut(string text) => text.Length <= MaxErrorChars ? text : text[..MaxErrorChars] + "…";
}
