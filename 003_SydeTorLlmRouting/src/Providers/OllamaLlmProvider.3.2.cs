using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.ModelOrchestration;
using SydeTor.Abstractions.Serialization;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider
    : ILlmModelCapabilityEvidenceProvider,
        ILlmProvider,
        ILlmModelCatalogProvider,
        IOllamaModelWarmup,
        ILlmProviderRuntimeReadiness,
        ILlmProviderExecutionContract,
        IToolUseProviderSource,
        ILocalRuntimeServerChangeObserver
{
    /// <summary>
    /// Decides what to do with a failed chat response. Retry means send again, Error means stop
    /// with a context-window failure, and default (neither) means the response was not an overflow,
    /// so the caller reports it as a plain HTTP failure.
    /// </summary>
    private async Task<ContextOverflowResolution> ResolveContextOverflowAsync(
        OllamaNodeState node,
        OllamaChatRequest request,
        string prompt,
        int imageCount,
        HttpStatusCode status,
        string responseContent,
        bool alreadyResized,
        CancellationToken ct
    )
    {
        if (
            !OllamaContextWindowSizing.TryReadOverflow(
                status,
                responseContent,
                out int? servedWindow,
                out int? maximumWindow
            )
        )
        {
            // The runtime could not load the model at the requested window. Growth is blocked so
            // later requests fall back to the runtime's default window.
            if (
                TryGetInt(request.Options, "num_ctx") is int failedWindow
                && IsWindowLoadMemoryFailure(responseContent)
            )
            {
                BlockContextWindowGrowth(request.Model);
                _logger.LogWarning(
                    "Ollama could not load {Model} on {Node} with a {Window:N0}-token window; its requests return to the runtime's default window for {Minutes:N0} minutes",
                    request.Model,
                    node.Name,
                    failedWindow,
                    ContextWindowGrowthBlockLifetime.TotalMinutes
                );
                // The first failure retries, and growth is now blocked. A failure after a resize
                // gives up instead of looping.
                return alreadyResized
                    ? new ContextOverflowResolution(
                        false,
                        $"Ollama could not load '{request.Model}' with the {failedWindow:N0}-token context window this request needs: {TrimApiErrorContent(responseContent, 300)}"
                    )
                    : new ContextOverflowResolution(true, null);
            }
            return default;
        }

        RecordRuntimeServesWhole(node);
        int? predictTokens = TryGetInt(request.Options, "num_predict");
        int requiredTokens = OllamaContextWindowSizing.RequiredTokens(
            servedWindow,
            prompt,
            imageCount,
            predictTokens
        );
        int? requestedWindow = TryGetInt(request.Options, "num_ctx");
        // The maximum the runtime reported takes precedence over the num_ctx this request asked
        // for.
        int? currentWindow = maximumWindow ?? requestedWindow;
        // With no num_ctx sent, the reported maximum is the window the runtime chose by default
        // for this model.
        if (!requestedWindow.HasValue && maximumWindow is int defaultWindow)
        {
            _contextWindows?.RecordDefaultWindow(ProviderName, request.Model, defaultWindow);
        }

        OllamaContextWindowPlan plan;
        // A recent load failure wins over every other plan. Only one resize is allowed per
        // request, so a second overflow ends here.
        if (IsContextWindowGrowthBlocked(request.Model))
        {
            plan = new OllamaContextWindowPlan(
                null,
                "a larger window for this model failed to load on this device recently"
            );
        }
        else if (alreadyResized)
        {
            plan = new OllamaContextWindowPlan(
                null,
                $"it still needs about {requiredTokens:N0} tokens after one resize"
            );
        }
        else
        {
            OllamaShowResponse? metadata = await TryGetModelMetadataAsync(
                    node,
                    request.Model,
                    ct,
                    RequestMetadataTimeout,
                    verifiedLocal: false
                )
                .ConfigureAwait(false);
            long artifactBytes = await GetInstalledArtifactBytesAsync(node, request.Model, ct)
                .ConfigureAwait(false);
            OllamaModelContextProfile profile = OllamaContextWindowSizing.ReadProfile(
                metadata?.ModelInfo
            );
            // The last argument is true when the overflow response did not say what window was
            // served.
            plan = OllamaContextWindowSizing.Plan(
                requiredTokens,
                currentWindow,
                profile,
                artifactBytes,
                !servedWindow.HasValue
            );
            if (
                profile != null
                && OllamaContextWindowSizing.MaximumWindow(profile, artifactBytes) is int modelMaximum
            )
            {
                _contextWindows?.RecordMaximumWindow(ProviderName, request.Model, modelMaximum);
            }
        }

        if (plan.WindowTokens is int window)
        {
            // Recorded before returning so the caller's next pass, which rebuilds the request,
            // uses the granted window.
            GrantContextWindow(request.Model, window);
            _logger.LogInformation(
                "Ollama window for {Model} on {Node} is {Current} tokens and this request needs about {Required:N0}; reloading the model at {Window:N0} tokens",
                request.Model,
                node.Name,
                currentWindow?.ToString("N0", CultureInfo.InvariantCulture)
                    ?? "an unreported number of",
                requiredTokens,
                window
            );
            return new ContextOverflowResolution(true, null);
        }

        _logger.LogWarning(
            "Ollama cannot serve a request to {Model} on {Node} whole: {Reason}",
            request.Model,
            node.Name,
            plan.Reason
        );
        return new ContextOverflowResolution(
            false,
            $"Ollama context window for '{request.Model}' cannot hold this request without truncating it: {plan.Reason}."
        );
    }

    /// <summary>
    /// Opens a streamed tool-use chat. Every physical send, including a resize retry, consumes one
    /// unit of the request budget.
    /// </summary>
    private async Task<OllamaNativeToolChat> OpenNativeToolChatAsync(
        ToolUseTurnRequest turn,
        CancellationToken ct
    )
    {
        ct.ThrowIfCancellationRequested();
        var budget = LlmReservedExecutionSettings.GetPhysicalRequestBudget(turn.Settings);
        if (budget?.Exhausted ?? false)
        {
            throw new InvalidOperationException(
                "Physical inference request limit exhausted; no tool turn retry was submitted."
            );
        }

        // The node is chosen once, and retries reuse it.
        OllamaNodeState node = SelectToolUseNode();
        bool alreadyResized = false;
        while (true)
        {
            using OllamaArtifactDispatchLease lease = await AdmitArtifactAsync(node, turn.Model, ct)
                .ConfigureAwait(false);
            await PrepareToolTurnAsync(turn, node, ct).ConfigureAwait(false);
            var (request, body) = BuildNativeToolChat(turn);
            // The shared default client is used only for a remote node when nothing requires a
            // verified local path. Loopback, pinned-endpoint, inert-text and digest-bound requests
            // use the VerifiedLocalClient.
            HttpClient? client =
                turn.RequiredEndpoint == null
                && !turn.InertText
                && lease?.RequiredDigest == null
                && !IsLoopbackEndpoint(node.Endpoint)
                    ? _httpClientFactory.CreateClient()
                    : _httpClientFactory.CreateClient(VerifiedLocalClient);
            // The response body is streamed after this method returns, so only ct bounds it.
            client.Timeout = Timeout.InfiniteTimeSpan;
            HttpResponseMessage? response = null;
            try
            {
                // This is checked inside the try so the client is still disposed when the budget
                // is spent.
                if (budget != null && !budget.TryConsume())
                {
                    throw new InvalidOperationException(
                        "Physical inference request limit exhausted; no tool turn retry was submitted."
                    );
                }
                using var httpRequest = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{node.Endpoint}/api/chat"
                )
                {
                    Content = new StringContent(
                        ((JsonNode)body).ToJsonString(),
                        Encoding.UTF8,
                        "application/json"
                    ),
                };
                // Returns once headers arrive, leaving the body unread for streaming.
                response = await client
                    .SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // Ownership of client and response moves to the chat. Nulling them keeps the
                    // finally block from disposing them.
                    lease?.Attach(response);
                    var chat = new OllamaNativeToolChat(client, response);
                    client = null;
                    response = null;
                    return chat;
                }

                string responseContent = await response.Content.ReadAsStringAsync(ct)
                    .ConfigureAwait(false);
                // Inert text requests never retry and never put the response body in the
                // exception.
                if (turn.InertText)
                {
                    throw new HttpRequestException(
                        $"Text request failed (HTTP {(int)response.StatusCode}).",
                        null,
                        response.StatusCode
                    );
                }
                // No budget is left for a resized retry, so the API error is surfaced directly.
                if (budget?.Exhausted ?? false)
                {
                    throw new HttpRequestException(
                        BuildApiError(response.StatusCode, responseContent),
                        null,
                        response.StatusCode
                    );
                }

                ContextOverflowResolution resolution = await ResolveContextOverflowAsync(
                        node,
                        request,
                        turn.SizingText,
                        turn.ImageCount,
                        response.StatusCode,
                        responseContent,
                        alreadyResized,
                        ct
                    )
                    .ConfigureAwait(false);
                if (resolution.Retry)
                {
                    // Continuing disposes this pass's lease, response and client before the next
                    // pass.
                    alreadyResized = true;
                    continue;
                }
                if (resolution.Error is string error)
                {
                    throw new LlmProviderHttpException(
                        error,
                        response.StatusCode,
                        LlmFailureCategory.ContextWindowRejected
                    );
                }

                string call = turn.Stream ? "streaming" : "tool-use";
                string trimmed = TrimApiErrorContent(responseContent, 500);
                _logger.LogWarning(
                    "{Provider} {Call} call failed with {Status}: {Body}",
                    ProviderName,
                    call,
                    (int)response.StatusCode,
                    trimmed
                );
                throw new HttpRequestException(
                    $"{ProviderName} {call} call failed: {(int)response.StatusCode} {response.ReasonPhrase}. Body: {trimmed}",
                    null,
                    response.StatusCode
                );
            }
            finally
            {
                response?.Dispose();
                client?.Dispose();
            }
        }
    }

    /// <summary>
    /// Probes nodes one after another with a 5-second limit each, so a full failure takes about 5 s
    /// × node count. Reports healthy if any node answers, and updates each node's success or
    /// failure state as it goes.
    /// </summary>
    public async Task<(bool Healthy, string Detail)> CheckHealthAsync(CancellationToken ct)
    {
        var healthy = new List<string>();
        var down = new List<string>();
        foreach (OllamaNodeState node in _nodes)
        {
            (bool Ok, List<string> Names, string? LastError) probe = await GetModelsFromNodeAsync(
                    node,
                    TimeSpan.FromSeconds(5.0),
                    default(CancellationToken)
                )
                .ConfigureAwait(false);
            if (probe.Ok)
            {
                node.MarkSuccess();
                healthy.Add(node.Name);
            }
            else
            {
                node.MarkFailure(probe.LastError ?? "connectivity probe failed");
                down.Add($"{node.Name} ({probe.LastError ?? "unknown error"})");
            }
        }

        if (healthy.Count > 0)
        {
            // For example, with one of two nodes up: "Ollama healthy nodes 1/2: a; down: b
            // (timeout)".
            string downText = down.Count > 0 ? "; down: " + string.Join(", ", down) : string.Empty;
            return (
                true,
                $"Ollama healthy nodes {healthy.Count}/{_nodes.Count}: {string.Join(", ", healthy)}{downText}"
            );
        }
        return (
            false,
            $"No healthy Ollama nodes. Checked {_nodes.Count}: {string.Join(", ", down)}"
        );
    }

    public async Task<List<string>> ListModelsAsync(CancellationToken ct)
    {
        (List<string> Models, string? HealthyNode, string? LastError) modelList =
            await ReadModelListAsync(ct).ConfigureAwait(false);
        // Only the model names are returned. The healthy node and last error are dropped.
        return modelList.Models;
    }

    /// <summary>
    /// Returns null on a non-success status, a timeout, a transport error or malformed JSON.
    /// Cancellation by ct still propagates. The default limit is 2 seconds.
    /// </summary>
    private async Task<OllamaShowResponse?> TryGetModelMetadataAsync(
        OllamaNodeState node,
        string model,
        CancellationToken ct,
        TimeSpan? timeout = null,
        bool verifiedLocal = false
    )
    {
        try
        {
            using HttpClient client = CreateHttpClient(
                timeout ?? TimeSpan.FromSeconds(2),
                verifiedLocal,
                node.Endpoint
            );
            string body = JsonSerializer.Serialize(
                new OllamaShowRequest { Model = model },
                (JsonSerializerOptions?)null
            );
            using HttpResponseMessage response = await client
                .PostAsync(
                    $"{node.Endpoint}/api/show",
                    new StringContent(body, Encoding.UTF8, "application/json"),
                    ct
                )
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return JsonSerializer.Deserialize<OllamaShowResponse>(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                SwarmJsonOptions.ExternalApi
            );
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
