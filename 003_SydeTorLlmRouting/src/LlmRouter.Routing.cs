/*
 * The router's call path. A call for a function type goes to the caller's explicit override, else
 * to the stored preference for the function, else to the first enabled provider in settings that
 * has a default model. The stored fallback is tried when the primary route fails or is cooling
 * down, unless the caller disabled fallback. A failed attempt that looks temporary (429, 5xx,
 * network) or is an authentication failure puts the route, or for authentication the whole
 * provider, into cooldown in LlmRouteCooldownState; a success clears it. When every route fails
 * the call throws LlmFailoverException if more than one route was tried, else
 * LlmProviderHttpException with the failure's category. Usage is recorded through
 * the usage tracker when one is registered, priced by the cost service when one is registered.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    private static readonly AsyncLocal<bool> BoundedPhysicalTransport = new();
    private static readonly JsonSerializerOptions TypedJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ILlmProviderRegistry _providerRegistry;
    private readonly ILlmSettingsProvider _settingsProvider;
    private readonly ILogger<LlmRouter> _logger;
    private readonly LlmRouteCooldownState _cooldowns;
    private readonly ILlmUsageTracker? _usageTracker;
    private readonly ILlmCostService? _costService;
    private readonly SydeTorLlmRoutingOptions _routingOptions;

    public LlmRouter(
        ILlmProviderRegistry providerRegistry,
        ILlmSettingsProvider settingsProvider,
        ILogger<LlmRouter> logger,
        LlmRouteCooldownState? cooldowns = null,
        ILlmUsageTracker? usageTracker = null,
        ILlmCostService? costService = null,
        SydeTorLlmRoutingOptions? routingOptions = null)
    {
        _providerRegistry = providerRegistry;
        _settingsProvider = settingsProvider;
        _logger = logger;
        _cooldowns = cooldowns ?? new LlmRouteCooldownState();
        _usageTracker = usageTracker;
        _costService = costService;
        _routingOptions = routingOptions ?? new SydeTorLlmRoutingOptions();
    }

    /// <summary>
    /// True while the current call runs under a physical request budget, so a transport may send
    /// each request only once instead of retrying it.
    /// </summary>
    public static bool HasBoundedPhysicalTransport => BoundedPhysicalTransport.Value;

    /// <summary>Ollama names a model without a tag as ":latest"; the comparison key is lower case.</summary>
    public static string NormalizeOllamaModelTag(string model)
    {
        var trimmed = (model ?? string.Empty).Trim().ToLowerInvariant();
        if (trimmed.Length == 0) return trimmed;
        var slash = trimmed.LastIndexOf('/');
        return trimmed.IndexOf(':', slash + 1) < 0 ? trimmed + ":latest" : trimmed;
    }

    public async Task<string> GenerateResponseAsync(string functionType, string prompt, LlmRouterOptions? options = null)
    {
        var response = await GenerateRoutedAsync(functionType, prompt, options, json: false).ConfigureAwait(false);
        return response.Content;
    }

    public async Task<T?> GenerateResponseAsync<T>(string functionType, string prompt, LlmRouterOptions? options = null)
    {
        var response = await GenerateRoutedAsync(functionType, prompt, options, json: true).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(ExtractJson(response.Content), TypedJsonOptions);
    }

    public async Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var options = request.Options;
        var selection = await ResolveRouteAsync(functionType, options, requiresVision: false).ConfigureAwait(false);
        return await ExecuteAsync(functionType, selection, options,
            async (provider, model) =>
            {
                if (!_routingOptions.IncludeToolUseProviders || (provider as IToolUseProviderSource)?.ToolUseProvider is not { } toolUse)
                    return new ChatToolUseResponse { Success = false, Error = $"{provider.ProviderName} does not support tool use.", Provider = provider.ProviderName, Model = model, StopReason = ChatStopReason.Error };
                return await toolUse.ChatAsync(request with { Model = model }, ct).ConfigureAwait(false);
            },
            response => (response.Success, response.Error, IsTransientError(response.Error)),
            response => (response.Usage?.InputTokens ?? 0, response.Usage?.OutputTokens ?? 0),
            ct).ConfigureAwait(false);
    }

    public async Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(string functionType, string text)
    {
        var preference = await _settingsProvider.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false);
        var provider = preference?.PreferredProvider is { Length: > 0 } preferred
            ? _providerRegistry.GetProvider(preferred)
            : _providerRegistry.GetEmbeddingCapableProviders().FirstOrDefault();
        if (provider is null || !provider.SupportsEmbeddings)
            return new LlmEmbeddingResponse { Success = false, ErrorMessage = $"No embedding provider is available for '{functionType}'." };
        var model = preference?.PreferredModel is { Length: > 0 } preferredModel ? preferredModel : provider.DefaultEmbeddingModel;
        return await provider.GenerateEmbeddingAsync(text, model ?? string.Empty).ConfigureAwait(false);
    }

    public Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions? options = null, bool requiresVision = false)
        => ResolveRouteAsync(functionType, options, requiresVision || options?.RequiresVision == true);

    public async Task<LlmModelSelection?> GetFunctionPreferenceAsync(string functionType)
    {
        var preference = await _settingsProvider.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false);
        return preference is { PreferredProvider.Length: > 0, PreferredModel.Length: > 0 } ? FromPreference(functionType, preference) : null;
    }

    public async Task<(bool Success, string? Error)> ValidateModelAsync(string provider, string model)
    {
        var target = _providerRegistry.GetProvider(provider);
        if (target is null) return (false, $"The provider '{provider}' is not available.");
        var response = await target.GenerateResponseAsync("Reply with OK.", model,
            new Dictionary<string, object> { ["max_tokens"] = 16 }).ConfigureAwait(false);
        return response.Success ? (true, null) : (false, response.ErrorMessage ?? "The provider did not answer.");
    }

    public async Task<LlmCostSummary> GetCostSummaryAsync()
        => _usageTracker is null
            ? new LlmCostSummary(0m, 0, 0, 0)
            : await _usageTracker.GetCostSummaryAsync().ConfigureAwait(false);

    public async Task<int?> GetRouteContextWindowAsync(string provider, string model, CancellationToken ct = default)
        => (_providerRegistry.GetProvider(provider) as IToolUseProviderSource)?.ToolUseProvider is IToolUseContextWindowSource source
            ? await source.GetContextWindowTokensAsync(model, ct).ConfigureAwait(false)
            : null;

    public Task<int?> GetRouteMaxInputBytesAsync(string provider, string model, CancellationToken ct = default)
        => Task.FromResult<int?>(null);

    private async Task<LlmResponse> GenerateRoutedAsync(string functionType, string prompt, LlmRouterOptions? options, bool json)
    {
        var selection = await ResolveRouteAsync(functionType, options, options?.RequiresVision == true).ConfigureAwait(false);
        var settings = BuildExecutionSettings(options, json);
        return await ExecuteAsync(functionType, selection, options,
            (provider, model) => provider.GenerateResponseAsync(prompt, model, settings),
            response => (response.Success, response.ErrorMessage, response.IsTransient),
            response => (response.InputTokens, response.OutputTokens),
            options?.RequestCancellationToken ?? default).ConfigureAwait(false);
    }

    /// <summary>
    /// Override first, then the stored preference, then the first enabled provider in settings
    /// that is registered and names a default model. Anything else blocks the call.
    /// </summary>
    private async Task<LlmModelSelection> ResolveRouteAsync(string functionType, LlmRouterOptions? options, bool requiresVision)
    {
        var preference = await _settingsProvider.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false);
        LlmModelSelection selection;
        if (!string.IsNullOrWhiteSpace(options?.OverrideProvider))
        {
            var model = options.OverrideModel;
            if (string.IsNullOrWhiteSpace(model))
                model = (await _settingsProvider.GetProviderSettingsAsync(options.OverrideProvider).ConfigureAwait(false))?.DefaultModel;
            if (string.IsNullOrWhiteSpace(model))
                throw new LlmRouteSelectionBlockedException($"No model is set for the requested provider '{options.OverrideProvider}'.");
            selection = new LlmModelSelection
            {
                Provider = options.OverrideProvider,
                Model = model,
                FunctionType = functionType,
                Reason = $"Explicit {options.OverrideProvenance} override",
                IsUserPinned = options.OverrideProvenance == LlmOverrideProvenance.User,
                FallbackProvider = preference?.FallbackProvider,
                FallbackModel = preference?.FallbackModel
            };
        }
        else if (preference is { PreferredProvider.Length: > 0, PreferredModel.Length: > 0 })
        {
            selection = FromPreference(functionType, preference);
        }
        else
        {
            var configured = (await _settingsProvider.GetAllProviderSettingsAsync().ConfigureAwait(false))
                .Where(p => p.IsEnabled && !p.DisabledByHealthCheck && !string.IsNullOrWhiteSpace(p.DefaultModel)
                            && _providerRegistry.HasProvider(p.ProviderName))
                .OrderBy(p => p.Priority)
                .FirstOrDefault()
                ?? throw new LlmRouteSelectionBlockedException(
                    $"No model is set up for '{functionType}'. Choose a provider and model in Settings.");
            selection = new LlmModelSelection
            {
                Provider = configured.ProviderName,
                Model = configured.DefaultModel!,
                FunctionType = functionType,
                Reason = "Default model of the first enabled provider",
                IsDefault = true
            };
        }

        if (options?.DisableFallback == true)
            selection = selection with { FallbackProvider = null, FallbackModel = null };
        if (requiresVision && _providerRegistry.GetProvider(selection.Provider) is { } primary && !primary.SupportsVision(selection.Model))
            throw new LlmRouteSelectionBlockedException($"{selection.Provider}/{selection.Model} cannot read images, which '{functionType}' needs.");
        return selection with { Context = new LlmCallContext(options?.Interactivity ?? LlmInteractivity.UserWaiting, options?.PrivacyClass ?? LlmPrivacyClass.Unspecified) };
    }

    private static LlmModelSelection FromPreference(string functionType, LlmFunctionPreference preference) => new()
    {
        Provider = preference.PreferredProvider!,
        Model = preference.PreferredModel!,
        FunctionType = functionType,
        Reason = "Stored preference",
        IsUserPinned = LlmPreferenceAuthors.IsUserPinned(preference.PinnedByUserAt),
        FallbackProvider = string.IsNullOrWhiteSpace(preference.FallbackProvider) ? null : preference.FallbackProvider,
        FallbackModel = string.IsNullOrWhiteSpace(preference.FallbackModel) ? null : preference.FallbackModel
    };

    /// <summary>
    /// Tries the primary route and then the fallback. A route that is cooling down is skipped; a
    /// failed route is put into cooldown when the failure is temporary or an authentication
    /// failure.
    /// </summary>
    private async Task<TResult> ExecuteAsync<TResult>(
        string functionType,
        LlmModelSelection selection,
        LlmRouterOptions? options,
        Func<ILlmProvider, string, Task<TResult>> call,
        Func<TResult, (bool Success, string? Error, bool Transient)> outcome,
        Func<TResult, (int Input, int Output)> usage,
        CancellationToken ct)
    {
        var routes = new List<(string Provider, string Model, bool IsFallback)> { (selection.Provider, selection.Model, false) };
        if (!string.IsNullOrWhiteSpace(selection.FallbackProvider) && !string.IsNullOrWhiteSpace(selection.FallbackModel)
            && !(string.Equals(selection.FallbackProvider, selection.Provider, StringComparison.OrdinalIgnoreCase)
                 && string.Equals(selection.FallbackModel, selection.Model, StringComparison.OrdinalIgnoreCase)))
            routes.Add((selection.FallbackProvider, selection.FallbackModel, true));

        var attempts = new List<LlmFailoverAttempt>();
        var previousBound = BoundedPhysicalTransport.Value;
        BoundedPhysicalTransport.Value = options?.RequestControl?.MaxPhysicalRequests is not null;
        try
        {
            foreach (var (providerName, model, isFallback) in routes)
            {
                ct.ThrowIfCancellationRequested();
                var provider = _providerRegistry.GetProvider(providerName);
                if (provider is null)
                {
                    if (!isFallback && !string.IsNullOrWhiteSpace(options?.OverrideProvider))
                        throw new LlmModelRequestUnavailableException($"The requested provider '{providerName}' is not available.");
                    attempts.Add(new(providerName, model, LlmFailureCategory.ProviderError, "provider is not available"));
                    continue;
                }

                if (!_cooldowns.IsProviderAvailable(providerName) || !_cooldowns.IsRouteAvailable(providerName, model))
                {
                    attempts.Add(new(providerName, model, LlmFailureCategory.RateLimit, "cooling down after a recent failure"));
                    continue;
                }

                var started = DateTime.UtcNow;
                TResult result;
                try
                {
                    result = await call(provider, model).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or TimeoutException
                                           || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                {
                    var thrown = LlmErrorPolicy.Classify(ex);
                    RecordFailure(providerName, model, thrown, ex.Message);
                    attempts.Add(new(providerName, model, thrown, ex.Message, ex));
                    continue;
                }

                var (success, error, transient) = outcome(result);
                var (input, output) = usage(result);
                await TrackUsageAsync(functionType, providerName, model, started, input, output, success, isFallback).ConfigureAwait(false);
                if (success)
                {
                    _cooldowns.RecordSuccess(providerName, model);
                    if (isFallback)
                        _logger.LogInformation("{Function} answered by fallback {Provider}/{Model}", functionType, providerName, model);
                    return result;
                }

                var category = LlmErrorPolicy.Classify(error);
                if (transient || category is LlmFailureCategory.RateLimit or LlmFailureCategory.AuthInvalid or LlmFailureCategory.Timeout)
                    RecordFailure(providerName, model, category, error ?? "failed");
                attempts.Add(new(providerName, model, category, error ?? "failed"));
                _logger.LogWarning("{Function} call to {Provider}/{Model} failed: {Error}", functionType, providerName, model, error);
            }
        }
        finally
        {
            BoundedPhysicalTransport.Value = previousBound;
        }

        var summary = $"No route answered '{functionType}': {string.Join("; ", attempts.Select(a => $"{a.Provider}/{a.Model}: {a.Error}"))}";
        if (attempts.Count > 1)
            throw new LlmFailoverException(summary, attempts);
        throw new LlmProviderHttpException(attempts.Count == 1 ? attempts[0].Category : LlmFailureCategory.ProviderError, summary, attempts.FirstOrDefault()?.Exception);
    }

    /// <summary>An authentication failure blocks the whole provider; anything else only the route.</summary>
    private void RecordFailure(string provider, string model, LlmFailureCategory category, string reason)
        => _cooldowns.RecordCooldown(provider, model,
            category == LlmFailureCategory.AuthInvalid ? LlmCooldownScope.Provider : LlmCooldownScope.Route,
            TimeSpan.Zero, reason, category, out _, out _);

    private async Task TrackUsageAsync(string functionType, string provider, string model, DateTime started, int input, int output, bool success, bool isFallback)
    {
        if (_usageTracker is null) return;
        try
        {
            var cost = _costService?.CalculateCost($"{provider}/{model}", input, output) ?? 0m;
            await _usageTracker.TrackUsageAsync(new LlmUsageRecord
            {
                Provider = provider,
                Model = model,
                FunctionType = functionType,
                RequestTimestamp = started,
                InputTokens = input,
                OutputTokens = output,
                EstimatedCost = cost,
                WasSuccessful = success,
                HasCompleteContextMeasurement = input > 0 || output > 0
            }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Usage is bookkeeping; a broken tracker must not fail the call that already ran.
            _logger.LogWarning(ex, "Recording usage for {Provider}/{Model} failed", provider, model);
        }
    }

    private static Dictionary<string, object>? BuildExecutionSettings(LlmRouterOptions? options, bool json)
    {
        var settings = new Dictionary<string, object>();
        if (options?.ExecutionSettings is { } supplied)
            foreach (var (key, value) in supplied)
                if (value is not null) settings[key] = value;
        var maxTokens = options?.GenerationParameters?.MaxOutputTokens ?? options?.MaxTokens;
        if (maxTokens is > 0 && options?.SuppressOutputTokenLimit != true) settings["max_tokens"] = maxTokens.Value;
        if (options?.Temperature is { } temperature) settings["temperature"] = temperature;
        if (json || options?.RequiresStructuredOutput == true) settings["response_format"] = "json_object";
        return settings.Count == 0 ? null : settings;
    }

    private static bool IsTransientError(string? error)
        => error is not null && Regex.IsMatch(error, @"HTTP (429|408|5\d\d)");

    /// <summary>The JSON object or array inside a reply, without a surrounding code fence or prose.</summary>
    private static string ExtractJson(string content)
    {
        var text = content.Trim();
        var start = text.IndexOfAny(['{', '[']);
        var end = text.LastIndexOfAny(['}', ']']);
        return start >= 0 && end > start ? text[start..(end + 1)] : text;
    }
}
