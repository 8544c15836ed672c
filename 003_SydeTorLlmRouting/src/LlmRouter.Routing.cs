/*
 * The router's call path. Each call is routed by SelectOptimalModelAsync (tool-use turns by
 * SelectForToolUseAsync, then held to native tool use), then the selected route and its fallback
 * are tried in turn. A route that is cooling down is skipped; before a fallback runs its selection
 * receipt is committed, and a route that breaks a local-only privacy demand is refused. Every
 * physical call is bracketed by the execution-started and execution receipts, and its usage is
 * recorded through the usage tracker, priced by the cost service when one is registered. A failed
 * attempt that looks temporary (429, 5xx, network) or is an authentication failure puts the route,
 * or for authentication the whole provider, into cooldown; a success clears it. When every route
 * fails, operators are alerted and the call throws LlmFailoverException if more than one route was
 * tried, else LlmProviderHttpException with the failure's category. A typed reply that does not
 * parse is asked of the fallback route and then repaired through Model Scout. Embeddings go
 * through EmbedAsync.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Routing;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting;

public partial class LlmRouter : ILlmRouter
{
    /// <summary>
    /// Holds its value per async flow, so concurrent calls on the same router each see their own
    /// flag. ExecuteAsync sets it for the length of one routed call and puts the earlier value back
    /// in its finally block.
    /// </summary>
    private static readonly AsyncLocal<bool> BoundedPhysicalTransport = new();

    private readonly ILlmProviderRegistry _providerRegistry;
    private readonly ILlmSettingsProvider _settingsProvider;
    private readonly ILogger<LlmRouter> _logger;
    private readonly LlmRouteCooldownState _cooldowns;
    private readonly ILlmUsageTracker? _usageRecorder;
    private readonly ILlmCostService? _costService;
    private readonly SydeTorLlmRoutingOptions _routingOptions;
    private readonly ILlmRoutingAuditStore? _routingAuditStore;
    private readonly IModelScout? _modelScout;
    private readonly IRoutingPolicyStore? _routingPolicyStore;
    private readonly IBudgetPressureSource? _budgetPressureSource;
    private readonly ILlmRoutingGovernor? _routingGovernor;
    private readonly IReadOnlyList<ILlmRoutePolicyAdvisor> _routeAdvisors;
    private readonly ILlmOperationalAlertSink? _operationalAlerts;
    private readonly ISystemActivitySignal? _systemActivity;
    private readonly ILaneRouteSelector _laneRouteSelector;
    private readonly LaneRouteRuntime _lane;
    private readonly ILaneInventorySnapshotBuilder _laneInventoryBuilder;
    private readonly bool _laneInventoryAvailable;
    private readonly IModelCatalogProvider? _modelCatalogProvider;
    private readonly ILlmLanePreferenceStore? _lanePreferenceStore;
    private readonly ILaneFrontierGateQuery? _laneFrontierGate;
    private readonly RoutingCredentialProvider _credentialProvider;
    private readonly ProviderQuotaTracker _quota;
    private readonly RoutedImageGenerationService _imageProvider;
    private readonly LlmRoutingTimeouts _timeouts;
    /// <summary>
    /// Keys are compared ignoring case. Entries are written only after a route answers
    /// successfully, through RememberWarmRoute.
    /// </summary>
    private readonly ConcurrentDictionary<string, ModelScoutWarmRoute> _warmRoutes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the registry, settings provider and logger are required. An optional collaborator that
    /// is left null either gets a default instance (cooldowns, routing options, lane selector,
    /// timeouts) or stays null and is skipped at its call sites.
    /// </summary>
    public LlmRouter(
        ILlmProviderRegistry providerRegistry,
        ILlmSettingsProvider settingsProvider,
        ILogger<LlmRouter> logger,
        LlmRouteCooldownState? cooldowns = null,
        ILlmUsageTracker? usageTracker = null,
        ILlmCostService? costService = null,
        SydeTorLlmRoutingOptions? routingOptions = null,
        ILlmRoutingAuditStore? routingAuditStore = null,
        IModelScout? modelScout = null,
        IRoutingPolicyStore? routingPolicyStore = null,
        ILlmApiKeyProvider? apiKeys = null,
        IBudgetPressureSource? budgetPressureSource = null,
        ILlmRoutingGovernor? routingGovernor = null,
        IEnumerable<ILlmRoutePolicyAdvisor>? routeAdvisors = null,
        ILlmOperationalAlertSink? operationalAlerts = null,
        ISystemActivitySignal? systemActivity = null,
        ILaneRouteSelector? laneRouteSelector = null,
        ILaneInventorySnapshotBuilder? laneInventoryBuilder = null,
        IModelCatalogProvider? modelCatalogProvider = null,
        ILlmLanePreferenceStore? lanePreferenceStore = null,
        ILaneFrontierGateQuery? laneFrontierGate = null,
        LlmRoutingTimeouts? timeouts = null)
    {
        _providerRegistry = providerRegistry;
        _settingsProvider = settingsProvider;
        _logger = logger;
        // When no shared cooldown state is injected, this router keeps its own. Cooldowns are then
        // not seen by other router instances.
        _cooldowns = cooldowns ?? new LlmRouteCooldownState();
        _usageRecorder = usageTracker;
        _costService = costService;
        _routingOptions = routingOptions ?? new SydeTorLlmRoutingOptions();
        _routingAuditStore = routingAuditStore;
        _modelScout = modelScout;
        _routingPolicyStore = routingPolicyStore;
        _budgetPressureSource = budgetPressureSource;
        _routingGovernor = routingGovernor;
        // The advisors are copied into a list once, so a lazy sequence is not enumerated again on
        // each use. Null becomes an empty list.
        _routeAdvisors = routeAdvisors?.ToList() ?? [];
        _operationalAlerts = operationalAlerts;
        _systemActivity = systemActivity;
        _laneRouteSelector = laneRouteSelector ?? new LaneRouteSelector();
        // The lane runtime wraps the selector together with the optional builder and catalog.
        _lane = new LaneRouteRuntime(_laneRouteSelector, laneInventoryBuilder, modelCatalogProvider);
        // This field points at the runtime rather than at the injected builder, so it is never
        // null.
        _laneInventoryBuilder = _lane;
        // The flag records whether a real builder was injected, because the field above cannot
        // show that.
        _laneInventoryAvailable = laneInventoryBuilder is not null;
        _modelCatalogProvider = modelCatalogProvider;
        _lanePreferenceStore = lanePreferenceStore;
        _laneFrontierGate = laneFrontierGate;
        // The API key provider is used only through this credential provider and is not kept as a
        // field of its own.
        _credentialProvider = new RoutingCredentialProvider(apiKeys);
        _quota = new ProviderQuotaTracker();
        // The image service gets the budget-claim method as a callback, so image spending goes
        // through this router's budget handling.
        _imageProvider = new RoutedImageGenerationService(providerRegistry, ClaimPreReservedImageBudgetAsync);
        _timeouts = timeouts ?? new LlmRoutingTimeouts();
    }

    /// <summary>
    /// True while the current call runs under a physical request budget, so a transport may send
    /// each request only once instead of retrying it.
    /// </summary>
    public static bool HasBoundedPhysicalTransport => BoundedPhysicalTransport.Value;

    /// <summary>Ollama names a model without a tag as ":latest"; the comparison key is lower case.</summary>
    public static string NormalizeOllamaModelTag(string model)
    {
        // Null is treated as empty, and the text is trimmed and lower-cased before the tag check.
        // For example, " Llama3 " becomes "llama3:latest", "llama3:8b" stays as it is, and
        // "host:11434/llama3" becomes "host:11434/llama3:latest".
        var trimmed = (model ?? string.Empty).Trim().ToLowerInvariant();
        // An empty name stays empty instead of becoming ":latest".
        if (trimmed.Length == 0) return trimmed;
        var slash = trimmed.LastIndexOf('/');
        // The colon search starts after the last slash, so a colon in a host or port part does not
        // count as a tag. When there is no slash, LastIndexOf returns -1 and the search starts at
        // index 0.
        return trimmed.IndexOf(':', slash + 1) < 0 ? trimmed + ":latest" : trimmed;
    }

    public async Task<string> GenerateResponseAsync(string functionType, string prompt, LlmRouterOptions? options = null)
    {
        // ExecuteAsync returns only a successful response and throws otherwise, so this content
        // always comes from a route that answered.
        var response = await GenerateRoutedAsync(functionType, prompt, options, json: false).ConfigureAwait(false);
        return response.Content;
    }

    /// <summary>
    /// Asks for JSON and reads the reply into <typeparamref name="T"/>. A reply that does not
    /// parse is asked of the selection's fallback route, and when that fails too, Model Scout
    /// repairs it; the call fails only when the repair fails as well.
    /// </summary>
    public async Task<T?> GenerateResponseAsync<T>(string functionType, string prompt, LlmRouterOptions? options = null)
    {
        // The using keeps the typed-JSON scope open across the primary, fallback and repair calls,
        // and disposes it on every exit path, including throws.
        using var typedScope = TypedJsonScope.Enter();
        var scope = TypedJsonScope.Value!;
        // Passing json: true makes BuildExecutionSettings add response_format = json_object for
        // the primary call.
        var primaryRaw = (await GenerateRoutedAsync(functionType, prompt, options, json: true).ConfigureAwait(false)).Content;
        if (JsonRepair.TryDeserialize<T>(primaryRaw, LlmJsonOptions, out var value, out var primaryError))
            return value;

        // The primary parse error is kept as an exception. It stands in as the fallback failure
        // when no fallback is tried.
        var primaryFailure = new JsonException(primaryError);
        Exception fallbackFailure = primaryFailure;
        string? fallbackRaw = null;
        var primary = scope.InitialSelection;
        // The selection's fallback is tried only when it names both a provider and a model and the
        // caller has not disabled fallback. Here the primary route did answer, but its text did
        // not parse.
        if (primary is { FallbackProvider.Length: > 0, FallbackModel.Length: > 0 } && options?.DisableFallback != true)
        {
            try
            {
                // This calls the string overload with a selection pinned to the fallback route, so
                // the raw text comes back and is parsed here with the same JSON options.
                fallbackRaw = await GenerateResponseAsync(functionType, prompt,
                    CloneForJsonRepair(options, new LlmModelSelection { Provider = primary.FallbackProvider, Model = primary.FallbackModel })).ConfigureAwait(false);
                if (JsonRepair.TryDeserialize<T>(fallbackRaw, LlmJsonOptions, out value, out var fallbackError))
                    return value;
                fallbackFailure = new JsonException(fallbackError);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not SydeTor.Abstractions.Budgets.MissionBudgetExceededException)
            {
                fallbackFailure = ex;
            }
        }

        // Repair receives both raw replies and both failures. fallbackRaw is null when the
        // fallback was skipped or threw before returning.
        var recovered = await TryRecoverStrictJsonWithModelScoutAsync<T>(
            functionType, prompt, primaryRaw, fallbackRaw, primaryFailure, fallbackFailure, primary, options).ConfigureAwait(false);
        // The thrown message carries both the primary parse error and the repair error.
        return recovered.Ok
            ? recovered.Value
            : throw new JsonException($"The reply for '{functionType}' is not the JSON asked for ({primaryError}); repair failed: {recovered.Error}");
    }

    public async Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var options = request.Options;
        // The routing summary is the text parts of the last user message, joined by newlines. For
        // example, parts "a" and "b" give "a\nb". It is empty when there is no user message.
        var summary = string.Join("\n", request.Messages.LastOrDefault(message => message.Role == ChatRole.User)?.Parts.OfType<TextPart>().Select(part => part.Text) ?? []);
        var selection = await SelectForToolUseAsync(functionType, summary, request).ConfigureAwait(false);
        // With inert text transport, the selection is not narrowed to tool-capable routes and
        // requiresToolUse is false. In that case no tool-use provider is passed to the start
        // receipt.
        if (!request.RequireInertTextTransport)
            selection = await CapableToolUseSelectionAsync(functionType, selection, options).ConfigureAwait(false);
        return await ExecuteAsync(functionType, summary, selection, options, settings: null, requiresToolUse: !request.RequireInertTextTransport,
            async (provider, model) =>
            {
                // A provider without tool use, or a router configured to exclude tool-use
                // providers, yields a failed response instead of an exception. ExecuteAsync then
                // records the failure and moves on to the fallback. The error text has no HTTP
                // status, so IsTransientError reports it as not transient.
                if (!_routingOptions.IncludeToolUseProviders || (provider as IToolUseProviderSource)?.ToolUseProvider is not { } toolUse)
                    return new ChatToolUseResponse { Success = false, Error = $"{provider.ProviderName} does not support tool use.", Provider = provider.ProviderName, Model = model, StopReason = ChatStopReason.Error };
                // The request is copied with the model of the route being tried, so the fallback
                // call carries the fallback model.
                return await toolUse.ChatAsync(request with { Model = model }, ct).ConfigureAwait(false);
            },
            response => (response.Success, response.Error, IsTransientError(response.Error)),
            response => (response.Usage?.InputTokens ?? 0, response.Usage?.OutputTokens ?? 0),
            ct).ConfigureAwait(false);
    }

    public async Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(string functionType, string text)
    {
        // The result is mapped field by field. The duration is cast to int, which truncates
        // fractional milliseconds.
        var result = await EmbedAsync(text, functionType).ConfigureAwait(false);
        return new LlmEmbeddingResponse
        {
            Success = result.Success,
            Provider = result.Provider,
            Model = result.Model,
            Vector = result.Vector,
            TokenCount = result.TokenCount,
            EstimatedCost = result.EstimatedCost,
            ErrorMessage = result.ErrorMessage,
            IsTransient = result.Transient,
            ResponseTimeMs = (int)result.Duration.TotalMilliseconds
        };
    }

    public async Task<LlmModelSelection?> GetFunctionPreferenceAsync(string functionType)
    {
        var preference = await _settingsProvider.GetFunctionPreferenceAsync(functionType).ConfigureAwait(false);
        // A stored preference counts only when both provider and model are non-empty; otherwise
        // null is returned.
        return preference is { PreferredProvider.Length: > 0, PreferredModel.Length: > 0 } ? FromPreference(functionType, preference) : null;
    }

    public async Task<(bool Success, string? Error)> ValidateModelAsync(string provider, string model)
    {
        var target = _providerRegistry.GetProvider(provider);
        if (target is null) return (false, $"The provider '{provider}' is not available.");
        // This probe goes straight to the named provider with a 16-token cap. It bypasses routing,
        // cooldowns, receipts and usage recording.
        var response = await target.GenerateResponseAsync("Reply with OK.", model,
            new Dictionary<string, object> { ["max_tokens"] = 16 }).ConfigureAwait(false);
        return response.Success ? (true, null) : (false, response.ErrorMessage ?? "The provider did not answer.");
    }

    /// <summary>
    /// Without a usage tracker the summary is all zeros.
    /// </summary>
    public async Task<LlmCostSummary> GetCostSummaryAsync()
        => _usageRecorder is null
            ? new LlmCostSummary(0m, 0, 0, 0)
            : await _usageRecorder.GetCostSummaryAsync().ConfigureAwait(false);

    /// <summary>
    /// A context window is reported only by a tool-use provider that exposes it; every other case
    /// returns null.
    /// </summary>
    public async Task<int?> GetRouteContextWindowAsync(string provider, string model, CancellationToken ct = default)
        => (_providerRegistry.GetProvider(provider) as IToolUseProviderSource)?.ToolUseProvider is IToolUseContextWindowSource source
            ? await source.GetContextWindowTokensAsync(model, ct).ConfigureAwait(false)
            : null;

    /// <summary>
    /// This router reports no byte limit for any route.
    /// </summary>
    public Task<int?> GetRouteMaxInputBytesAsync(string provider, string model, CancellationToken ct = default)
        => Task.FromResult<int?>(null);

    private async Task<LlmResponse> GenerateRoutedAsync(string functionType, string prompt, LlmRouterOptions? options, bool json)
    {
        var selection = await SelectOptimalModelAsync(functionType, prompt, options, options?.RequiresVision == true).ConfigureAwait(false);
        // The settings are built once from the selection. The same dictionary is then passed to
        // both the primary call and the fallback call.
        var settings = BuildExecutionSettings(options, json, selection);
        return await ExecuteAsync(functionType, prompt, selection, options, settings, requiresToolUse: false,
            (provider, model) => provider.GenerateResponseAsync(prompt, model, settings),
            response => (response.Success, response.ErrorMessage, response.IsTransient),
            response => (response.InputTokens, response.OutputTokens),
            options?.RequestCancellationToken ?? default).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the primary route and then the fallback. A route that is cooling down is skipped; a
    /// failed route is put into cooldown when the failure is temporary or an authentication
    /// failure.
    /// </summary>
    private async Task<TResult> ExecuteAsync<TResult>(
        string functionType,
        string prompt,
        LlmModelSelection selection,
        LlmRouterOptions? options,
        Dictionary<string, object>? settings,
        bool requiresToolUse,
        Func<ILlmProvider, string, Task<TResult>> call,
        Func<TResult, (bool Success, string? Error, bool Transient)> outcome,
        Func<TResult, (int Input, int Output)> usage,
        CancellationToken ct)
    {
        // There are at most two routes. The fallback is added only when both its fields are set
        // and it differs from the primary, ignoring case; for example, primary a/m with fallback
        // A/M gives a single route.
        var routes = new List<(LlmModelSelection Route, bool IsFallback)> { (selection, false) };
        if (!string.IsNullOrWhiteSpace(selection.FallbackProvider) && !string.IsNullOrWhiteSpace(selection.FallbackModel)
            && !(string.Equals(selection.FallbackProvider, selection.Provider, StringComparison.OrdinalIgnoreCase)
                 && string.Equals(selection.FallbackModel, selection.Model, StringComparison.OrdinalIgnoreCase)))
            routes.Add((FallbackSelection(selection), true));

        var requiresVision = options?.RequiresVision == true;
        var attempts = new List<LlmFailoverAttempt>();
        // The earlier flag is saved so that a nested routed call restores its caller's value. Any
        // MaxPhysicalRequests value, even zero, marks the call as bounded.
        var previousBound = BoundedPhysicalTransport.Value;
        BoundedPhysicalTransport.Value = options?.RequestControl?.MaxPhysicalRequests is not null;
        try
        {
            foreach (var (route, isFallback) in routes)
            {
                // Cancellation is checked before each route, so a cancelled call never starts the
                // fallback.
                ct.ThrowIfCancellationRequested();
                var (providerName, model) = (route.Provider, route.Model);
                var provider = _providerRegistry.GetProvider(providerName);
                if (provider is null)
                {
                    // When the caller overrode the provider, a missing primary provider throws at
                    // once instead of falling back.
                    if (!isFallback && !string.IsNullOrWhiteSpace(options?.OverrideProvider))
                        throw new LlmModelRequestUnavailableException($"The requested provider '{providerName}' is not available.");
                    attempts.Add(new(providerName, model, LlmFailureCategory.ProviderError, "provider is not available"));
                    continue;
                }

                // A cooldown on either the whole provider or this exact route skips it. The skip
                // still counts as a RateLimit attempt in the failure summary.
                if (!_cooldowns.IsProviderAvailable(providerName) || !_cooldowns.IsRouteAvailable(providerName, model))
                {
                    attempts.Add(new(providerName, model, LlmFailureCategory.RateLimit, "cooling down after a recent failure"));
                    continue;
                }

                // The fallback's selection receipt is written before the local-only check. A
                // fallback refused there therefore still leaves a selection receipt, quoting the
                // primary's last error.
                if (isFallback)
                    await AppendFallbackSelectionReceiptAsync(selection, route, functionType, attempts.LastOrDefault()?.Error ?? "primary unavailable",
                        prompt, options, requiresVision, requiresToolUse).ConfigureAwait(false);
                // A route refused here writes no execution receipt, records no usage and gets no
                // cooldown.
                if (await IsLocalRouteForOptionsAsync(providerName, model, route.Context, options).ConfigureAwait(false))
                {
                    attempts.Add(new(providerName, model, LlmFailureCategory.InvalidRequest, "the request must stay on this device"));
                    continue;
                }

                // The start receipt uses a token estimate of the prompt. For tool-use calls it
                // also passes the provider's tool-use side.
                await RecordExecutionStartAsync(functionType, route, settings ?? [], EstimatePromptTokens(prompt), embedding: false,
                    requiresToolUse ? (provider as IToolUseProviderSource)?.ToolUseProvider : null, options, isFallback).ConfigureAwait(false);
                var started = DateTime.UtcNow;
                TResult result;
                try
                {
                    result = await call(provider, model).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or TimeoutException
                                           || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                {
                    // A thrown failure is audited with zero tokens and zero cost. It always puts
                    // the route into cooldown, or the whole provider on authentication failure,
                    // whatever its category.
                    var thrown = LlmErrorPolicy.Classify(ex);
                    await RecordExecutionAuditAsync(functionType, route, options, false, isFallback,
                        (long)(DateTime.UtcNow - started).TotalMilliseconds, 0, 0m, ex.Message).ConfigureAwait(false);
                    RecordFailure(providerName, model, thrown, ex.Message);
                    attempts.Add(new(providerName, model, thrown, ex.Message, ex));
                    continue;
                }

                var (success, error, transient) = outcome(result);
                var (input, output) = usage(result);
                // The price key is "provider/model". Without a cost service, the cost is zero.
                var cost = _costService?.CalculateCost($"{providerName}/{model}", input, output) ?? 0m;
                await RecordExecutionAuditAsync(functionType, route, options, success, isFallback,
                    (long)(DateTime.UtcNow - started).TotalMilliseconds, input + output, cost, error).ConfigureAwait(false);
                // Usage is recorded for failed answers as well as successful ones. The context
                // measurement counts as complete only when some tokens were reported.
                await RecordUsageOrAwaitRecoveryAsync(new LlmUsageRecord
                {
                    Provider = providerName,
                    Model = model,
                    FunctionType = functionType,
                    RequestTimestamp = started,
                    ResponseTimeMs = (int)(DateTime.UtcNow - started).TotalMilliseconds,
                    FallbackUsed = isFallback,
                    InputTokens = input,
                    OutputTokens = output,
                    EstimatedCost = cost,
                    WasSuccessful = success,
                    HasCompleteContextMeasurement = input > 0 || output > 0
                }, options ?? new LlmRouterOptions()).ConfigureAwait(false);
                // A success clears the route's cooldown and remembers the route as warm with its
                // input token count.
                if (success)
                {
                    _cooldowns.RecordSuccess(providerName, model);
                    RememberWarmRoute(functionType, options, providerName, model, input);
                    if (isFallback)
                        _logger.LogInformation("{Function} answered by fallback {Provider}/{Model}", functionType, providerName, model);
                    return result;
                }

                // A returned failure puts the route into cooldown only when it is transient or
                // classified as a rate limit, authentication or timeout failure. Any other failure
                // is only logged and listed, so the route stays usable.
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

        // The summary lists each attempt as provider/model: error, separated by semicolons.
        var summary = $"No route answered '{functionType}': {string.Join("; ", attempts.Select(a => $"{a.Provider}/{a.Model}: {a.Error}"))}";
        await ReportOperationalAlertAsync(functionType, selection, "no-route-answered", summary, requiresVision).ConfigureAwait(false);
        // Operators are alerted before either exception. When the primary is cooling down and the
        // fallback returns HTTP 500, there are two attempts and an LlmFailoverException is thrown.
        // A lone route that was rate limited instead throws LlmProviderHttpException with category
        // RateLimit and no inner exception.
        if (attempts.Count > 1)
            throw new LlmFailoverException(summary, attempts);
        throw new LlmProviderHttpException(attempts.Count == 1 ? attempts[0].Category : LlmFailureCategory.ProviderError, summary, attempts.FirstOrDefault()?.Exception);
    }

    /// <summary>The selection's fallback as a route of its own, under the primary's route policy.</summary>
    private static LlmModelSelection FallbackSelection(LlmModelSelection selection)
        => CarryRoutePolicy(selection, new LlmModelSelection
        {
            Provider = selection.FallbackProvider!,
            Model = selection.FallbackModel!,
            FunctionType = selection.FunctionType,
            Reason = $"Fallback for {selection.Provider}/{selection.Model}",
            IsUserPinned = selection.IsUserPinned,
            SelectedByLaneRouter = selection.SelectedByLaneRouter,
            Context = selection.Context,
            AuditCorrelationId = selection.FallbackAuditCorrelationId ?? selection.AuditCorrelationId,
            ModelScoutDecisionReceipt = selection.FallbackModelScoutDecisionReceipt,
            SupportsToolUse = selection.FallbackSupportsToolUse,
            SupportsStructuredOutput = selection.FallbackSupportsStructuredOutput,
            MaxContextTokens = selection.FallbackMaxContextTokens,
            CapabilityScore = selection.FallbackCapabilityScore,
            CapabilityEvidenceKind = selection.FallbackCapabilityEvidenceKind,
            CapabilityEvidenceSource = selection.FallbackCapabilityEvidenceSource
        }, isFallback: true);

    /// <summary>An authentication failure blocks the whole provider; anything else only the route.</summary>
    private void RecordFailure(string provider, string model, LlmFailureCategory category, string reason)
        => _cooldowns.RecordCooldown(provider, model,
            category == LlmFailureCategory.AuthInvalid ? LlmCooldownScope.Provider : LlmCooldownScope.Route,
            TimeSpan.Zero, reason, category, out _, out _);

    /// <summary>
    /// Later steps override earlier ones. Route settings come first, then the caller's non-null
    /// settings, then max_tokens, temperature and response_format. For example, a route max_tokens
    /// of 4000 with MaxOutputTokens 500 sends 500.
    /// </summary>
    private static Dictionary<string, object>? BuildExecutionSettings(LlmRouterOptions? options, bool json, LlmModelSelection selection)
    {
        var settings = new Dictionary<string, object>();
        if (selection.ExecutionSettings is { } routeSettings)
            foreach (var (key, value) in routeSettings)
                settings[key] = value;
        if (options?.ExecutionSettings is { } supplied)
            foreach (var (key, value) in supplied)
                if (value is not null) settings[key] = value;
        // GenerationParameters.MaxOutputTokens wins over MaxTokens. Zero or negative values are
        // ignored, and suppression leaves any inherited max_tokens in place.
        var maxTokens = options?.GenerationParameters?.MaxOutputTokens ?? options?.MaxTokens;
        if (maxTokens is > 0 && options?.SuppressOutputTokenLimit != true) settings["max_tokens"] = maxTokens.Value;
        if (options?.Temperature is { } temperature) settings["temperature"] = temperature;
        if (json || options?.RequiresStructuredOutput == true) settings["response_format"] = "json_object";
        // An empty dictionary becomes null. ExecuteAsync turns null back into an empty dictionary
        // for the start receipt.
        return settings.Count == 0 ? null : settings;
    }

    /// <summary>
    /// Only an "HTTP" status of 429, 408 or 5xx in the text counts as transient. For example, "HTTP
    /// 503 Service Unavailable" is transient, while "HTTP 404" and null are not.
    /// </summary>
    private static bool IsTransientError(string? error)
        => error is not null && Regex.IsMatch(error, @"HTTP (429|408|5\d\d)");
}
