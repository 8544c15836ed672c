/*
 * Runs one tool-calling chat turn against a local model runtime and recovers from context-window
 * overflow. ExecuteNativeToolChatAsync loops: it runs RunPreflightAsync, picks a window through
 * ResolveRequestWindowAsync, and posts to /api/chat. A failed reply's status and body go to
 * ResolveContextOverflowAsync, which either grants a larger window and asks for a retry, blocks
 * window growth for the model after a load-memory failure, or returns an error to throw. Window
 * grants and growth blocks are per-model state shared by both resolvers, so a retry's window comes
 * from the grant recorded after the previous failure. The retry flag comes back in as
 * alreadyResized, so a turn is retried at most once.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.ToolUse;
using System.Globalization;
using System.Net;
using System.Text;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Ollama provider. Tool turns use the native POST /api/chat endpoint.
/// </summary>
public partial class OllamaLlmProvider : ILlmModelCapabilityEvidenceProvider, ILlmProvider, ILlmModelCatalogProvider,
    IOllamaModelWarmup, ILlmProviderRuntimeReadiness, ILlmProviderExecutionContract, IToolUseProviderSource,
    ILocalRuntimeServerChangeObserver
{
    /// <summary>
    /// Decides what to do with a non-success reply: Retry true means send again, a non-null Error
    /// means fail as a context overflow, and neither means the caller reports an ordinary HTTP
    /// failure.
    /// </summary>
    private async Task<ContextOverflowResolution> ResolveContextOverflowAsync(
        OllamaNodeState node,
        OllamaChatRequest request,
        string prompt,
        int imageCount,
        HttpStatusCode status,
        string responseContent,
        bool alreadyResized,
        CancellationToken ct)
    {
        // The reply is not a recognizable overflow, but it may still be a failure to load the
        // model at the window this request asked for.
        if (!OllamaContextWindowSizing.TryReadOverflow(status, responseContent, out var promptTokens, out var reportedWindow))
        {
            // Only a request that set num_ctx can have caused a window-load memory failure, so a
            // request left at the runtime default never takes this branch.
            if (TryGetInt(request.Options, "num_ctx") is int loadWindow
                && IsWindowLoadMemoryFailure(responseContent))
            {
                // Growth is blocked per model, so later overflows for it skip planning and report
                // the block as their reason.
                BlockContextWindowGrowth(request.Model);
                _logger.LogWarning(
                    "Ollama could not load {Model} on {Node} with a {Window:N0}-token window; its requests return to the runtime's default window for {Minutes:N0} minutes",
                    request.Model,
                    node.Name,
                    loadWindow,
                    ContextWindowGrowthBlockLifetime.TotalMinutes);
                // For example, a first attempt at num_ctx 32768 that fails to load gets one retry,
                // while the same failure after a resize becomes the returned error.
                return alreadyResized
                    ? new ContextOverflowResolution(
                        false,
                        $"Ollama could not load '{request.Model}' with the {loadWindow:N0}-token context window this request needs: {TrimApiErrorContent(responseContent, 300)}")
                    : new ContextOverflowResolution(true, null);
            }

            // Neither an overflow nor a load failure, so no retry and no overflow error.
            return default;
        }

        RecordRuntimeServesWhole(node);
        var predictTokens = TryGetInt(request.Options, "num_predict");
        // The sizing text, image count and num_predict reply budget feed the estimate, together
        // with the prompt token count when the runtime reported one.
        var requiredTokens = OllamaContextWindowSizing.RequiredTokens(promptTokens, prompt, imageCount, predictTokens);
        var requestedWindow = TryGetInt(request.Options, "num_ctx");
        // The runtime's reported window wins over the requested num_ctx, so with num_ctx 8192 and
        // a reported 4096 the current window is 4096.
        var currentWindow = reportedWindow ?? requestedWindow;
        // With no num_ctx sent, the reported window is the runtime's own default for this model,
        // which is recorded for later sizing.
        if (!requestedWindow.HasValue && reportedWindow is int defaultWindow)
            _contextWindows?.RecordDefaultWindow(ProviderName, request.Model, defaultWindow);

        OllamaContextWindowPlan plan;
        // Planning order matters: a growth block is checked first, then the single-resize limit,
        // and only then is the runtime asked for model metadata.
        if (IsContextWindowGrowthBlocked(request.Model))
        {
            plan = new OllamaContextWindowPlan(
                null,
                "a larger window for this model failed to load on this device recently");
        }
        else if (alreadyResized)
        {
            plan = new OllamaContextWindowPlan(
                null,
                $"it still needs about {requiredTokens:N0} tokens after one resize");
        }
        else
        {
            // Metadata and the installed artifact size bound how large a window the device can
            // load; the final argument marks a token count the runtime did not report.
            var metadata = await TryGetModelMetadataAsync(
                node, request.Model, ct, RequestMetadataTimeout, false).ConfigureAwait(false);
            var artifactBytes = await GetInstalledArtifactBytesAsync(node, request.Model, ct).ConfigureAwait(false);
            var profile = OllamaContextWindowSizing.ReadProfile(metadata?.ModelInfo);
            plan = OllamaContextWindowSizing.Plan(
                requiredTokens, currentWindow, profile, artifactBytes, !promptTokens.HasValue);
            // The largest feasible window is recorded even when this plan grants nothing, so later
            // requests can see the model's ceiling.
            if (profile is not null
                && OllamaContextWindowSizing.MaximumWindow(profile, artifactBytes) is int maximumWindow)
            {
                _contextWindows?.RecordMaximumWindow(ProviderName, request.Model, maximumWindow);
            }
        }

        if (plan.WindowTokens is int window)
        {
            // The grant is what ResolveRequestWindowAsync returns on the retry, which is how the
            // model gets reloaded at the bigger window.
            GrantContextWindow(request.Model, window);
            _logger.LogInformation(
                "Ollama window for {Model} on {Node} is {Current} tokens and this request needs about {Required:N0}; reloading the model at {Window:N0} tokens",
                request.Model,
                node.Name,
                currentWindow?.ToString("N0", CultureInfo.InvariantCulture) ?? "an unreported number of",
                requiredTokens,
                window);
            return new ContextOverflowResolution(true, null);
        }

        // No window could be planned; the reason comes from the growth block, the resize limit or
        // the sizing plan.
        _logger.LogWarning(
            "Ollama cannot serve a request to {Model} on {Node} whole: {Reason}",
            request.Model,
            node.Name,
            plan.Reason);
        return new ContextOverflowResolution(
            false,
            $"Ollama context window for '{request.Model}' cannot hold this request without truncating it: {plan.Reason}.");
    }

    /// <summary>
    /// Picks the num_ctx for the next send, preferring the window the runtime already has loaded
    /// over a stored grant, and the grant over the preflight's safe initial window.
    /// </summary>
    private async Task<int?> ResolveRequestWindowAsync(
        OllamaNodeState node,
        string model,
        int? safeInitialWindow,
        bool retryingWindow,
        CancellationToken ct)
    {
        // On a retry, under a growth block, for cloud-backed models, or with an endpoint that does
        // not parse as an absolute URI, the loaded window is not queried, so a retry always uses
        // the grant just made.
        if (retryingWindow
            || IsContextWindowGrowthBlocked(model)
            || OllamaModelLocalityPolicy.IsCloudBacked(model)
            || !Uri.TryCreate(node.Endpoint.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
        {
            return TryGetContextWindowGrant(model, out var grant) ? grant : safeInitialWindow;
        }

        // The trailing slash added to the base URI keeps any path on the endpoint when relative
        // runtime routes are resolved against it.
        using (var http = CreateHttpClient(endpoint: node.Endpoint))
        {
            var actual = await OllamaRuntimeContextWindow.ReadLoadedAsync(http, baseUri, model, _logger, ct)
                .ConfigureAwait(false);
            if (actual.HasValue)
                return actual.Value;
        }

        // The runtime reported no loaded window for this model, so the stored grant or the safe
        // initial window is used.
        return TryGetContextWindowGrant(model, out var granted) ? granted : safeInitialWindow;
    }

    /// <summary>
    /// Preflight runs only for loopback endpoints with a configured preflight service and a
    /// non-blank model; every other case counts as healthy.
    /// </summary>
    private async Task<OllamaRuntimePreflightAssessment> RunPreflightAsync(
        OllamaNodeState node,
        string model,
        CancellationToken ct)
    {
        if (_runtimePreflight is null
            || string.IsNullOrWhiteSpace(model)
            || !IsLoopbackEndpoint(node.Endpoint))
        {
            return OllamaRuntimePreflightAssessment.Healthy;
        }

        try
        {
            // Warnings are logged but never block; only the assessment's IsBlocked flag stops the
            // turn.
            var assessment = await _runtimePreflight
                .AssessBeforeInferenceAsync(node.Endpoint, model, ct)
                .ConfigureAwait(false);
            foreach (var warning in assessment.Warnings)
            {
                _logger.LogWarning(
                    "Ollama runtime preflight warning for {Model} on {Node}: {Warning}",
                    model,
                    node.Name,
                    warning);
            }

            return assessment;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown only when the caller's token asked for it; any other
            // failure, including an inner timeout, counts as healthy.
            throw;
        }
        catch (Exception exception)
        {
            // A failing inspection is logged at debug level and must not stop inference.
            _logger.LogDebug(
                exception,
                "Ollama runtime preflight inspection failed for {Model} on {Node}; proceeding without block",
                model,
                node.Name);
            return OllamaRuntimePreflightAssessment.Healthy;
        }
    }

    /// <summary>
    /// Sends a native /api/chat request with tools. On success the returned
    /// chat owns the HTTP client and the response.
    /// </summary>
    private async Task<OllamaNativeToolChat> ExecuteNativeToolChatAsync(LlmToolChatTurn turn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The budget is checked before any work and again just before each send, so a retry after
        // a resize also consumes one request.
        var physicalLimit = LlmReservedExecutionSettings.GetPhysicalRequestBudget(turn.Settings);
        if (physicalLimit?.Exhausted == true)
            throw new InvalidOperationException(
                "Physical inference request limit exhausted; no tool turn retry was submitted.");
        // The node is chosen once, and any retry goes to the same machine.
        var node = SelectToolUseNode();
        var retryingWindow = false;
        while (true)
        {
            // Preflight and artifact admission are repeated on every pass, so a retry re-checks
            // runtime health.
            var preflight = await RunPreflightAsync(node, turn.Model, ct).ConfigureAwait(false);
            if (preflight.IsBlocked)
                throw new InvalidOperationException(preflight.BlockReason!);

            var artifact = await AdmitArtifactAsync(node, turn.Model, ct).ConfigureAwait(false);
            try
            {
                await EnsureTurnTargetAsync(node, turn, ct).ConfigureAwait(false);

                var requestWindowTokens = await ResolveRequestWindowAsync(
                    node, turn.Model, preflight.SafeInitialContextWindowTokens, retryingWindow, ct).ConfigureAwait(false);
                var (chatRequest, payload) = BuildNativeToolChat(turn, requestWindowTokens);
                // The default client is used only for a non-loopback node when the turn names no
                // required endpoint, is not inert text, and the artifact demands no digest; every
                // other case uses the VerifiedLocalClient.
                HttpClient? http = turn.RequiredEndpoint is null
                    && !turn.InertText
                    && artifact?.RequiredDigest is null
                    && !IsLoopbackEndpoint(node.Endpoint)
                    ? _httpClientFactory.CreateClient()
                    : _httpClientFactory.CreateClient(VerifiedLocalClient);
                // Streaming replies are read after this method returns, so cancellation comes only
                // from the token rather than from a client timeout.
                http.Timeout = Timeout.InfiniteTimeSpan;
                HttpResponseMessage? response = null;
                try
                {
                    // Consuming the budget right before sending means a failed TryConsume submits
                    // nothing.
                    if (physicalLimit?.TryConsume() == false)
                        throw new InvalidOperationException(
                            "Physical inference request limit exhausted; no tool turn retry was submitted.");
                    using var httpRequest = new HttpRequestMessage(HttpMethod.Post, node.Endpoint + "/api/chat")
                    {
                        Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
                    };
                    // Only headers are awaited, so the body stays unread for the returned chat to
                    // stream.
                    response = await http.SendAsync(
                        httpRequest,
                        HttpCompletionOption.ResponseHeadersRead,
                        ct).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        // The artifact is attached to the response before ownership moves, so it
                        // follows the response's lifetime.
                        artifact?.Attach(response);
                        var result = new OllamaNativeToolChat(http, response);
                        // Ownership of both disposables has moved into the
                        // chat; do not dispose them on the way out.
                        http = null;
                        response = null;
                        return result;
                    }

                    // Inert-text turns fail with only the status code and never use the error
                    // body.
                    var errorBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    if (turn.InertText)
                        throw new HttpRequestException(
                            $"Text request failed (HTTP {(int)response.StatusCode}).",
                            inner: null,
                            statusCode: response.StatusCode);
                    // With the budget spent no retry could be sent, so overflow handling is
                    // skipped and the raw API error is thrown.
                    if (physicalLimit?.Exhausted == true)
                        throw new HttpRequestException(
                            BuildApiError(response.StatusCode, errorBody),
                            inner: null,
                            statusCode: response.StatusCode);

                    var overflow = await ResolveContextOverflowAsync(
                        node, chatRequest, turn.SizingText, turn.ImageCount,
                        response.StatusCode, errorBody, retryingWindow, ct)
                        .ConfigureAwait(false);
                    if (overflow.Retry)
                    {
                        // Continuing runs both finally blocks, disposing the response, client and
                        // artifact before the next pass starts.
                        retryingWindow = true;
                        continue;
                    }

                    // A context overflow that could not be resolved gets its own failure category
                    // so callers can tell it apart from other HTTP errors.
                    if (overflow.Error is not null)
                    {
                        throw new LlmProviderHttpException(
                            LlmFailureCategory.ContextOverflow,
                            overflow.Error,
                            new HttpRequestException(overflow.Error, null, response.StatusCode));
                    }

                    // Any other failure is logged and thrown with the body trimmed to 500
                    // characters.
                    var flavor = turn.Stream ? "streaming" : "tool-use";
                    var trimmedBody = TrimApiErrorContent(errorBody, 500);
                    _logger.LogWarning(
                        "{Provider} {Call} call failed with {Status}: {Body}",
                        ProviderName,
                        flavor,
                        (int)response.StatusCode,
                        trimmedBody);
                    throw new HttpRequestException(
                        $"{ProviderName} {flavor} call failed: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {trimmedBody}",
                        inner: null,
                        statusCode: response.StatusCode);
                }
                finally
                {
                    // Both are null after a successful return, so only failed or abandoned
                    // attempts dispose them here.
                    response?.Dispose();
                    http?.Dispose();
                }
            }
            finally
            {
                // The artifact admission is released every time the attempt ends, whether it
                // succeeds, throws or retries.
                artifact?.Dispose();
            }
        }
    }
}
