/*
 * Sends one user message to a leased Ollama node's chat endpoint and turns the reply into an
 * LlmResponse with token counts and server timings. Each pass of the loop leases a node, repeats
 * the privacy and artifact-digest gates for that node, runs preflight, builds the request, sizes
 * its context window and posts it, either streamed or whole. Failed replies are classified in a
 * fixed order. Each recoverable class changes shared local state (executionSettings, recovery
 * flags, contextDemandObserved) and then loops. Only transient failures advance the attempt
 * counter and back off. A physical request budget is consumed just before each send, and once
 * spent it stops every retry path.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider :
    ILlmModelCapabilityEvidenceProvider,
    ILlmProvider,
    ILlmModelCatalogProvider,
    IOllamaModelWarmup,
    ILlmProviderRuntimeReadiness,
    ILlmProviderExecutionContract,
    IToolUseProviderSource,
    ILocalRuntimeServerChangeObserver
{
    /// <summary>
    /// Caps only the passes that the attempt counter tracks: transient HTTP statuses and transient
    /// exceptions. Auto-pull, context-overflow, grammar, token-repeat and empty-answer recoveries
    /// loop without incrementing it, so each of them is bounded by its own flag or counter instead.
    /// With a cap of 3, a request gets at most two backoff retries.
    /// </summary>
    private const int MaxRequestAttempts = 3;

    /// <summary>
    /// Most failures come back as a value built by CreateErrorResponse rather than as an exception.
    /// Cancellation of the effective token, headers timeouts, transient exceptions on the last
    /// attempt and unclassified exceptions propagate to the caller, after the node is marked failed
    /// where the catch blocks below do so.
    /// </summary>
    public async Task<LlmResponse> CompleteAsync(
        string prompt,
        string? model = null,
        Dictionary<string, object>? executionSettings = null,
        CancellationToken ct = default,
        Func<string, Task>? onChunk = null,
        IReadOnlyList<string>? images = null)
    {
        // The budget may be null. In that case every budget check below evaluates to false through
        // the null-conditional comparison, so nothing limits retries except the counters.
        var physicalBudget = LlmReservedExecutionSettings.GetPhysicalRequestBudget(executionSettings);
        // ProtectPower replaces ct through its out parameter, so every later await uses the token
        // it builds from the request's interactivity and cancellation settings. The returned scope
        // lives until the method exits, across all passes.
        using var requestProtection = ProtectPower(
            LlmReservedExecutionSettings.GetRequestInteractivity(executionSettings),
            LlmReservedExecutionSettings.GetRequestCancellationToken(executionSettings),
            out ct);
        // Runs against the replaced token, so a request that is already cancelled fails before
        // model resolution and before any node is leased.
        ct.ThrowIfCancellationRequested();

        // Feeds ResponseTimeMs. It is restarted after each backoff delay. Error paths that stop it
        // and then loop for a non-transient recovery call Start again, so elapsed time keeps
        // adding up across those passes.
        var stopwatch = Stopwatch.StartNew();
        string? effectiveModel = await GetSmartFallbackModelAsync(model).ConfigureAwait(false);
        var privacyClass = LlmReservedExecutionSettings.GetRequestPrivacyClass(executionSettings);
        var localOnly = privacyClass == LlmPrivacyClass.LocalOnly;
        // This gate needs only the model name, so it runs once before any node is leased. The
        // per-node LocalOnly check inside the loop covers rejections that the name alone cannot
        // reveal.
        if (localOnly && OllamaModelLocalityPolicy.IsCloudBacked(effectiveModel))
        {
            stopwatch.Stop();
            return CreateErrorResponse(
                effectiveModel,
                $"Ollama cloud-backed model '{effectiveModel}' cannot satisfy LocalOnly privacy.",
                (int)stopwatch.ElapsedMilliseconds);
        }

        // When a digest is expected, the installed artifact is compared before the request is sent
        // and again after the answer arrives. A model replaced during inference therefore
        // invalidates the reply.
        var expectedArtifactDigest = LlmReservedExecutionSettings.GetExpectedModelArtifactDigest(executionSettings);
        var modelNotFoundAutoPullAttempted = false;
        // The cache prefix is taken before Strip rewrites prompt, and only its length survives, as
        // DeclaredCachePrefixChars (0 when there is none). The sent message, the token estimates
        // and overflow handling all see the stripped prompt.
        var (cachePrefix, _) = PromptCaching.Split(prompt);
        prompt = PromptCaching.Strip(prompt);
        // State shared by all passes. cpuGrammarRecoveryAttempted allows the CPU fallback once.
        // tokenRepeatRetryCount is advanced by PrepareTokenRepeatRecovery. contextDemandObserved
        // makes the next window resolution a retry. retryDelayPending defers the backoff until the
        // next node has been leased.
        var cpuGrammarRecoveryAttempted = false;
        var tokenRepeatRetryCount = 0;
        var contextDemandObserved = false;
        var retryDelayPending = false;
        var attempt = 1;
        while (attempt <= MaxRequestAttempts)
        {
            // Checked before leasing, so an exhausted budget never ties up a node. The message
            // says no retry was submitted because no further request is sent.
            if (physicalBudget?.Exhausted == true)
            {
                return CreateErrorResponse(effectiveModel, "Physical inference request limit exhausted; no retry was submitted.", (int)stopwatch.ElapsedMilliseconds);
            }
            // Disposed at the end of every pass, including on continue. Each retry therefore
            // leases afresh and may land on another node.
            using var lease = await AcquireNodeLeaseAsync(executionSettings, ct).ConfigureAwait(false);
            var node = lease.Node;

            try
            {
                // Repeated on every pass because the leased node can differ.
                // ResolveExecutionFailureAsync returns a reason string, or null when this node may
                // serve the model.
                if (localOnly)
                {
                    var localOnlyRejection = await ResolveExecutionFailureAsync(
                        node, effectiveModel, requireArtifact: true, ct).ConfigureAwait(false);
                    if (localOnlyRejection is not null)
                    {
                        stopwatch.Stop();
                        return CreateErrorResponse(effectiveModel, localOnlyRejection, (int)stopwatch.ElapsedMilliseconds);
                    }
                }

                // forceRefresh asks for the currently installed digest rather than a remembered
                // one. Both sides are normalized before an ordinal comparison, and a missing
                // artifact fails the gate just as a different digest does.
                if (expectedArtifactDigest is not null)
                {
                    var installed = await GetInstalledArtifactDigestAsync(
                        node, effectiveModel, ct, forceRefresh: true).ConfigureAwait(false);
                    if (!installed.Available || !string.Equals(
                            EmbeddingModelIdentity.NormalizeDigest(expectedArtifactDigest),
                            EmbeddingModelIdentity.NormalizeDigest(installed.Digest), StringComparison.Ordinal))
                    {
                        stopwatch.Stop();
                        return CreateErrorResponse(
                            effectiveModel,
                            $"Ollama text artifact mismatch for '{effectiveModel}': expected {expectedArtifactDigest}, observed {installed.Digest ?? "missing"}. Inference was blocked.",
                            (int)stopwatch.ElapsedMilliseconds);
                    }
                }

                // The backoff runs after the new lease and its gates, so those gates are checked
                // on the node that will actually serve the retry. The delay is 2^attempt seconds
                // with attempt already incremented: 4 s before the second attempt and 8 s before
                // the third, logged as retry 1/2 and 2/2.
                if (retryDelayPending)
                {
                    retryDelayPending = false;
                    var retryDelay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    _logger.LogWarning(
                        "Ollama retry {Attempt}/{MaxAttempts} for {Model} on {Node} after {Delay}s delay",
                        attempt - 1,
                        MaxRequestAttempts - 1,
                        effectiveModel,
                        node.Name,
                        retryDelay.TotalSeconds);
                    await Task.Delay(retryDelay, ct).ConfigureAwait(false);

                    // Restart drops the time spent on earlier attempts and on the delay itself, so
                    // ResponseTimeMs measures from this attempt onward.
                    stopwatch.Restart();
                }

                // Preflight can block the request outright. Otherwise it supplies the safe initial
                // context window and the recommended headers timeout used below.
                var preflight = await RunPreflightAsync(node, effectiveModel, ct).ConfigureAwait(false);
                if (preflight.IsBlocked)
                {
                    stopwatch.Stop();
                    return CreateErrorResponse(effectiveModel, preflight.BlockReason!, (int)stopwatch.ElapsedMilliseconds);
                }
                // A non-null RequiredDigest on this admission lease makes the client strict about
                // observable identity. The lease itself may be null, and then the client is not
                // strict.
                using var artifactDispatchLease = await AdmitArtifactAsync(node, effectiveModel, ct).ConfigureAwait(false);

                var client = CreateHttpClient(
                    timeout: null,
                    verifiedLocal: artifactDispatchLease?.RequiredDigest is not null,
                    endpoint: node.Endpoint);

                try
                {
                    // The request is rebuilt on every pass. ApplyExecutionSettings then applies
                    // the current executionSettings, which earlier recovery steps in this call may
                    // have replaced.
                    var request = new OllamaChatRequest
                    {
                        Model = effectiveModel,
                        Messages = [new OllamaMessage { Role = "user", Content = prompt, Images = images?.ToList() }],
                        Stream = UseStreaming
                    };
                    ApplyExecutionSettings(request, executionSettings);
                    // True when a remembered CPU recovery applies to this node or one was chosen
                    // earlier in this call. When true, the answer must pass
                    // CompleteCpuGrammarRecovery before it is accepted.
                    var cpuGrammarRecoveryActive = ApplyRememberedCpuGrammarRecovery(node, request, executionSettings) | cpuGrammarRecoveryAttempted;
                    // requestPreContextPayload refers to the same object as request, so
                    // ApplyContextWindow changes the request that is serialized next.
                    var requestPreContextPayload = request;
                    // After a context overflow has been seen, retryingWindow is true. The pass that
                    // follows the overflow therefore takes the window granted for it rather than
                    // the loaded window or the preflight's safe initial value.
                    var contextWindow = await ResolveRequestWindowAsync(
                        node,
                        effectiveModel,
                        preflight.SafeInitialContextWindowTokens,
                        retryingWindow: contextDemandObserved,
                        ct).ConfigureAwait(false);
                    ApplyContextWindow(requestPreContextPayload, contextWindow);
                    requestPreContextPayload = null!;
                    // Serialized once per pass, after every mutation, and both transports send
                    // this same JSON.
                    var requestJson = JsonSerializer.Serialize(request);
                    // A unit of budget is taken only here, just before a request leaves. Passes
                    // that end earlier at a gate or at preflight consume nothing, and when
                    // TryConsume refuses, nothing is sent.
                    if (physicalBudget?.TryConsume() == false)
                    {
                        return CreateErrorResponse(effectiveModel, "Physical inference request limit exhausted; no retry was submitted.", (int)stopwatch.ElapsedMilliseconds);
                    }

                    if (request.Stream)
                    {
                        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{node.Endpoint}/api/chat");
                        requestMessage.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                        // Sized from the settings, the serialized request length and the preflight
                        // recommendation. OllamaHeadersTimeoutException is excluded from the
                        // transient catch below, so such a timeout is not retried by this loop.
                        var headersTimeoutSeconds = ResolveHeadersTimeoutSeconds(
                            executionSettings,
                            requestJson.Length,
                            preflight.RecommendedHeadersTimeoutSeconds);

                        using var response = await SendStreamingChatHeadersAsync(
                            client,
                            requestMessage,
                            headersTimeoutSeconds,
                            effectiveModel,
                            ct).ConfigureAwait(false);

                        // Classification runs in a fixed order: spent budget, missing model,
                        // context overflow, grammar fault, token repeat, permanent model error,
                        // transient status, then a final error. An error matching several checks
                        // is handled by the first one that applies.
                        if (!response.IsSuccessStatusCode)
                        {
                            // The body is read so the error text can be classified. The stopwatch
                            // then stays stopped while classification and any auto-pull run.
                            var errorContent = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                            stopwatch.Stop();

                            // Once the budget is spent, the raw API error is returned without
                            // trying any recovery, because every recovery needs another request.
                            if (physicalBudget?.Exhausted == true)
                            {
                                return CreateErrorResponse(effectiveModel, BuildApiError(response.StatusCode, errorContent), (int)stopwatch.ElapsedMilliseconds);
                            }

                            // Auto-pull runs at most once per call, only when enabled in options
                            // and only when the artifact is compatible with this process. A failed
                            // pull falls through to the remaining checks with the same error text.
                            if (IsModelNotFoundResponse(response.StatusCode, errorContent)
                                && _options.AutoPullMissingModels
                                && LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(effectiveModel)
                                && !modelNotFoundAutoPullAttempted)
                            {
                                modelNotFoundAutoPullAttempted = true;
                                _logger.LogWarning(
                                    "Ollama model {Model} not found on {Node}; attempting automatic pull",
                                    effectiveModel,
                                    node.Name);

                                var pullSucceeded = await TryAutoPullMissingModelAsync(node, effectiveModel, ct).ConfigureAwait(false);
                                if (pullSucceeded)
                                {
                                    _logger.LogInformation(
                                        "Ollama automatic pull succeeded for {Model}; retrying request",
                                        effectiveModel);
                                    // Loops without incrementing attempt or scheduling a delay.
                                    // The flag set above prevents a second pull.
                                    stopwatch.Start();
                                    continue;
                                }
                            }

                            var visibleError = BuildApiError(response.StatusCode, errorContent);
                            // ResolveContextOverflowAsync can ask for another pass (Retry), return
                            // a definite overflow message (Error), or return neither. When it
                            // returns neither, classification continues with the grammar check.
                            var overflow = await ResolveContextOverflowAsync(
                                node, request, prompt, images?.Count ?? 0, response.StatusCode, errorContent,
                                contextDemandObserved, ct).ConfigureAwait(false);
                            if (overflow.Retry)
                            {
                                // Marks the demand so the next pass resolves its window as a
                                // retry. Start resumes the stopwatch, so the retry's time
                                // adds to the elapsed total.
                                contextDemandObserved = true;
                                stopwatch.Start();
                                continue;
                            }
                            if (overflow.Error is not null)
                            {
                                return CreateErrorResponse(effectiveModel, overflow.Error, (int)stopwatch.ElapsedMilliseconds);
                            }

                            if (IsGrammarRuntimeError(response.StatusCode, errorContent))
                            {
                                // The CPU fallback is offered once per call, and
                                // PrepareCpuGrammarRecovery returns null when it cannot apply. Its
                                // new settings replace executionSettings for every later pass.
                                var recovery = cpuGrammarRecoveryAttempted ? null : PrepareCpuGrammarRecovery(request, executionSettings);
                                if (recovery is not null)
                                {
                                    cpuGrammarRecoveryAttempted = true;
                                    executionSettings = recovery;
                                    _logger.LogWarning(
                                        "Ollama grammar runtime error for {Model} on {Node}; retrying once on CPU with the same JSON contract",
                                        effectiveModel,
                                        node.Name);
                                    stopwatch.Start();
                                    continue;
                                }
                                // When no recovery is possible, the remembered CPU recovery entry
                                // keyed by this node and request is removed from
                                // _cpuGrammarRecoveryUntil before the error is returned.
                                _cpuGrammarRecoveryUntil.TryRemove(CpuGrammarRecoveryKey(node, request, executionSettings), out _);
                                _logger.LogWarning(
                                    "Ollama grammar runtime error for {Model} on {Node}; CPU recovery failed or placement is explicit, stopping unchanged retries",
                                    effectiveModel,
                                    node.Name);

                                return CreateErrorResponse(effectiveModel, visibleError, (int)stopwatch.ElapsedMilliseconds);
                            }

                            if (IsTokenRepeatLimitError(response.StatusCode, errorContent))
                            {
                                // tokenRepeatRetryCount is passed by ref so
                                // PrepareTokenRepeatRecovery can advance it and return null once
                                // it will not retry. The log reports that count out of
                                // MaxRequestAttempts - 1, that is, out of 2.
                                var recoveryExecutionSettings = PrepareTokenRepeatRecovery(request, executionSettings, ref tokenRepeatRetryCount);
                                if (recoveryExecutionSettings is not null)
                                {
                                    executionSettings = recoveryExecutionSettings;
                                    _logger.LogWarning(
                                        "Ollama token repeat limit reached for {Model} on {Node}; retry {RetryAttempt}/{MaxRetries} with repeat/presence penalty",
                                        effectiveModel,
                                        node.Name,
                                        tokenRepeatRetryCount,
                                        MaxRequestAttempts - 1);
                                    stopwatch.Start();
                                    continue;
                                }

                                _logger.LogWarning(
                                    "Ollama token repeat limit reached for {Model} on {Node}; recovery failed, stopping unchanged retries",
                                    effectiveModel,
                                    node.Name);

                                return CreateErrorResponse(effectiveModel, visibleError, (int)stopwatch.ElapsedMilliseconds);
                            }

                            // Permanent model errors count against the node and end the call at
                            // once, with no retry on another node.
                            if (IsPermanentModelErrorResponse(response.StatusCode, errorContent))
                            {
                                node.MarkFailure(visibleError);
                                _logger.LogError(
                                    "Ollama API model error on {Node}: {StatusCode} - {Content}",
                                    node.Name,
                                    response.StatusCode,
                                    errorContent);
                                return CreateErrorResponse(effectiveModel, visibleError, (int)stopwatch.ElapsedMilliseconds);
                            }

                            // Only a transient status with attempts left advances the counter and
                            // schedules a backoff. On the last attempt a transient status falls
                            // through to the final error.
                            if (IsTransientStatusCode(response.StatusCode) && attempt < MaxRequestAttempts)
                            {
                                node.MarkFailure(visibleError);
                                _logger.LogWarning(
                                    "Ollama transient API error on {Node}: {Status} for {Model}; retrying another node/attempt",
                                    node.Name,
                                    response.StatusCode,
                                    effectiveModel);
                                attempt++;
                                retryDelayPending = true;
                                continue;
                            }

                            _logger.LogError(
                                "Ollama API error on {Node}: {StatusCode} - {Content}",
                                node.Name,
                                response.StatusCode,
                                errorContent);
                            return CreateErrorResponse(effectiveModel, visibleError, (int)stopwatch.ElapsedMilliseconds);
                        }

                        // The flag tells the reader whether the request asked for JSON format.
                        // finalResponse may be null when no closing frame arrived, which is why
                        // every count and duration below is read null-conditionally.
                        var (content, reasoningContent, finalResponse, streamClosedByDoneFrame) =
                            await ReadStreamingResponseAsync(response, node, ct, request.Format == "json", onChunk).ConfigureAwait(false);

                        var promptEvalCount = finalResponse?.PromptEvalCount;
                        var evalCount = finalResponse?.EvalCount;

                        // A streamed "successful" empty answer is operationally a capability/runtime failure:
                        // downstream callers cannot diagnose it reliably from a blank string. When hidden
                        // reasoning or output tokens were produced, retry without streaming and with
                        // reasoning output disabled (think=false).
                        if (string.IsNullOrWhiteSpace(content)
                            && physicalBudget?.Exhausted == true)
                        {
                            return CreateErrorResponse(effectiveModel,
                                "Model returned no visible response; the physical request limit prevents an automatic retry.",
                                (int)stopwatch.ElapsedMilliseconds);
                        }
                        // Retries only when the server shows it did work, either reasoning text or
                        // a positive eval count. A blank answer with neither is returned below as
                        // a success. The retry forces thinking off, writes ollama_stream=false
                        // into the settings ForceOllamaThinkingOff returned, and loops without
                        // incrementing attempt.
                        if (string.IsNullOrWhiteSpace(content)
                            && (!string.IsNullOrWhiteSpace(reasoningContent) || (evalCount ?? 0) > 0))
                        {
                            executionSettings = ForceOllamaThinkingOff(executionSettings);
                            executionSettings["ollama_stream"] = false;
                            node.MarkFailure("empty streamed content with Ollama thinking/output tokens");
                            _logger.LogWarning(
                                "Ollama streamed empty content for {Model} on {Node} with {EvalCount} output tokens; retrying non-streaming with think=false",
                                effectiveModel,
                                node.Name,
                                evalCount ?? 0);
                            continue;
                        }

                        // Second digest check. The answer is discarded if the installed artifact
                        // changed or disappeared while inference ran.
                        if (expectedArtifactDigest is not null)
                        {
                            var installed = await GetInstalledArtifactDigestAsync(
                                node, effectiveModel, ct, forceRefresh: true).ConfigureAwait(false);
                            if (!installed.Available || !string.Equals(
                                    EmbeddingModelIdentity.NormalizeDigest(expectedArtifactDigest),
                                    EmbeddingModelIdentity.NormalizeDigest(installed.Digest), StringComparison.Ordinal))
                            {
                                stopwatch.Stop();
                                return CreateErrorResponse(
                                    effectiveModel,
                                    $"Ollama text artifact changed during inference for '{effectiveModel}': expected {expectedArtifactDigest}, observed {installed.Digest ?? "missing"}. The response was discarded.",
                                    (int)stopwatch.ElapsedMilliseconds);
                            }
                        }

                        // An answer produced under CPU grammar recovery must pass
                        // CompleteCpuGrammarRecovery. That method reports the rejection reason
                        // through its out parameter.
                        if (cpuGrammarRecoveryActive && !CompleteCpuGrammarRecovery(
                                node, request, executionSettings, content, out var recoveryValidationError))
                        {
                            return CreateErrorResponse(effectiveModel, recoveryValidationError!, (int)stopwatch.ElapsedMilliseconds);
                        }

                        node.MarkSuccess();
                        stopwatch.Stop();

                        // Reported counts take precedence over estimates for InputTokens and
                        // OutputTokens, but TotalTokens adds only reported counts, treating
                        // missing ones as 0. For example, PromptEvalCount 120 with no EvalCount
                        // gives 120 input, an estimated output and a total of 120.
                        // UsageMeasurementComplete needs done plus both counts present and
                        // non-negative.
                        return new LlmResponse
                        {
                            Content = content,
                            Provider = ProviderName,
                            Model = effectiveModel,
                            UsageMeasurementComplete = finalResponse?.Done == true &&
                                                       finalResponse.PromptEvalCount is >= 0 &&
                                                       finalResponse.EvalCount is >= 0,
                            InputTokens = promptEvalCount ?? EstimateTokens(prompt),
                            OutputTokens = evalCount ?? EstimateTokens(content),
                            TotalTokens = (promptEvalCount ?? 0) + (evalCount ?? 0),
                            ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
                            PrefillDurationMs = NsToMs(finalResponse?.PromptEvalDuration),
                            DecodeDurationMs = NsToMs(finalResponse?.EvalDuration),
                            ModelLoadDurationMs = NsToMs(finalResponse?.LoadDuration),
                            DeclaredCachePrefixChars = cachePrefix?.Length ?? 0,
                            WasSuccessful = true,
                            ReasoningContent = reasoningContent,
                            HiddenReasoningSuppressionRequested = request.Think == false,
                            Diagnostics = BuildResponseDiagnostics(
                                content, reasoningContent, evalCount, cpuGrammarRecoveryActive, contextDemandObserved,
                                streamClosedByDoneFrame, tokenRepeatRetryCount > 0)
                        };
                    }

                    // The non-streamed path reads the whole body before classifying it, whether
                    // the call succeeded or not.
                    var nonStreamingRequest = new StringContent(requestJson, Encoding.UTF8, "application/json");

                    using var nonStreamingResponse = await client.PostAsync($"{node.Endpoint}/api/chat", nonStreamingRequest, ct).ConfigureAwait(false);
                    var responseContent = await nonStreamingResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                    // Stopped once the body has been read, so ResponseTimeMs includes the full
                    // generation time on this transport.
                    stopwatch.Stop();

                    if (nonStreamingResponse.IsSuccessStatusCode)
                    {
                        // A null response or message yields an empty string, which the
                        // empty-answer checks below treat as blank.
                        var ollamaResponse = JsonSerializer.Deserialize<OllamaChatResponse>(responseContent, SydeTor.Abstractions.Serialization.SwarmJsonOptions.ExternalApi);
                        var llmContent = ollamaResponse?.Message?.Content ?? "";

                        // Ollama chat responses can report done=true while
                        // returning message.content="" when the model spent its
                        // output budget in Ollama's separate thinking field.
                        // Detect and recover once with thinking explicitly disabled.
                        if (string.IsNullOrWhiteSpace(llmContent)
                            && physicalBudget?.Exhausted == true)
                        {
                            return CreateErrorResponse(effectiveModel,
                                "Model returned no visible response; the physical request limit prevents an automatic retry.",
                                (int)stopwatch.ElapsedMilliseconds);
                        }
                        // The request.Think != false condition limits this retry to requests where
                        // thinking was not already turned off. A blank answer produced with
                        // thinking disabled is not retried here.
                        if (string.IsNullOrWhiteSpace(llmContent)
                            && !string.IsNullOrWhiteSpace(ollamaResponse?.Message?.Thinking)
                            && request.Think != false)
                        {
                            executionSettings = ForceOllamaThinkingOff(executionSettings);
                            node.MarkFailure("empty content with Ollama thinking output");
                            _logger.LogWarning(
                                "Ollama returned thinking output but empty content for {Model} on {Node}; retrying with think=false",
                                effectiveModel,
                                node.Name);
                            stopwatch.Start();
                            continue;
                        }

                        // Same after-inference digest check as the streamed path. Here the
                        // stopwatch has already stopped, so the reported time excludes this check.
                        if (expectedArtifactDigest is not null)
                        {
                            var installed = await GetInstalledArtifactDigestAsync(
                                node, effectiveModel, ct, forceRefresh: true).ConfigureAwait(false);
                            if (!installed.Available || !string.Equals(
                                    EmbeddingModelIdentity.NormalizeDigest(expectedArtifactDigest),
                                    EmbeddingModelIdentity.NormalizeDigest(installed.Digest), StringComparison.Ordinal))
                            {
                                return CreateErrorResponse(
                                    effectiveModel,
                                    $"Ollama text artifact changed during inference for '{effectiveModel}': expected {expectedArtifactDigest}, observed {installed.Digest ?? "missing"}. The response was discarded.",
                                    (int)stopwatch.ElapsedMilliseconds);
                            }
                        }

                        if (cpuGrammarRecoveryActive && !CompleteCpuGrammarRecovery(
                                node, request, executionSettings, llmContent, out var recoveryValidationError))
                        {
                            return CreateErrorResponse(effectiveModel, recoveryValidationError!, (int)stopwatch.ElapsedMilliseconds);
                        }

                        node.MarkSuccess();
                        // Same mapping as the streamed result, except that ReasoningContent comes
                        // from message.thinking and the stream-closed flag passed to
                        // BuildResponseDiagnostics is always false.
                        return new LlmResponse
                        {
                            Content = llmContent,
                            Provider = ProviderName,
                            Model = effectiveModel,
                            UsageMeasurementComplete = ollamaResponse?.Done == true &&
                                                       ollamaResponse.PromptEvalCount is >= 0 &&
                                                       ollamaResponse.EvalCount is >= 0,
                            InputTokens = ollamaResponse?.PromptEvalCount ?? EstimateTokens(prompt),
                            OutputTokens = ollamaResponse?.EvalCount ?? EstimateTokens(llmContent),
                            TotalTokens = (ollamaResponse?.PromptEvalCount ?? 0) + (ollamaResponse?.EvalCount ?? 0),
                            ResponseTimeMs = (int)stopwatch.ElapsedMilliseconds,
                            PrefillDurationMs = NsToMs(ollamaResponse?.PromptEvalDuration),
                            DecodeDurationMs = NsToMs(ollamaResponse?.EvalDuration),
                            ModelLoadDurationMs = NsToMs(ollamaResponse?.LoadDuration),
                            DeclaredCachePrefixChars = cachePrefix?.Length ?? 0,
                            WasSuccessful = true,
                            ReasoningContent = ollamaResponse?.Message?.Thinking,
                            HiddenReasoningSuppressionRequested = request.Think == false,
                            Diagnostics = BuildResponseDiagnostics(
                                llmContent, ollamaResponse?.Message?.Thinking, ollamaResponse?.EvalCount,
                                cpuGrammarRecoveryActive, contextDemandObserved, false, tokenRepeatRetryCount > 0)
                        };
                    }
                    // The non-streamed error path repeats the streamed classification in the same
                    // order, starting with the spent-budget check.
                    if (physicalBudget?.Exhausted == true)
                    {
                        return CreateErrorResponse(effectiveModel, BuildApiError(nonStreamingResponse.StatusCode, responseContent), (int)stopwatch.ElapsedMilliseconds);
                    }

                    // Shares modelNotFoundAutoPullAttempted with the streamed path, so a call
                    // pulls at most once whichever transport reported the missing model.
                    if (IsModelNotFoundResponse(nonStreamingResponse.StatusCode, responseContent)
                        && _options.AutoPullMissingModels
                        && LocalModelArtifactCompatibility.IsCompatibleWithCurrentProcess(effectiveModel)
                        && !modelNotFoundAutoPullAttempted)
                    {
                        modelNotFoundAutoPullAttempted = true;
                        _logger.LogWarning(
                            "Ollama model {Model} not found on {Node}; attempting automatic pull",
                            effectiveModel,
                            node.Name);

                        var pullSucceeded = await TryAutoPullMissingModelAsync(node, effectiveModel, ct).ConfigureAwait(false);
                        if (pullSucceeded)
                        {
                            _logger.LogInformation(
                                "Ollama automatic pull succeeded for {Model}; retrying request",
                                effectiveModel);
                            stopwatch.Start();
                            continue;
                        }
                    }

                    var nonStreamingError = BuildApiError(nonStreamingResponse.StatusCode, responseContent);
                    // Unlike the streamed path, the stopwatch here already stopped once the body
                    // was read.
                    var nonStreamingOverflow = await ResolveContextOverflowAsync(
                        node, request, prompt, images?.Count ?? 0, nonStreamingResponse.StatusCode, responseContent,
                        contextDemandObserved, ct).ConfigureAwait(false);
                    if (nonStreamingOverflow.Retry)
                    {
                        contextDemandObserved = true;
                        stopwatch.Start();
                        continue;
                    }
                    if (nonStreamingOverflow.Error is not null)
                    {
                        return CreateErrorResponse(effectiveModel, nonStreamingOverflow.Error, (int)stopwatch.ElapsedMilliseconds);
                    }

                    // The same once-per-call CPU fallback, guarded by the flag shared with the
                    // streamed path.
                    if (IsGrammarRuntimeError(nonStreamingResponse.StatusCode, responseContent))
                    {
                        var recovery = cpuGrammarRecoveryAttempted ? null : PrepareCpuGrammarRecovery(request, executionSettings);
                        if (recovery is not null)
                        {
                            cpuGrammarRecoveryAttempted = true;
                            executionSettings = recovery;
                            _logger.LogWarning(
                                "Ollama grammar runtime error for {Model} on {Node}; retrying once on CPU with the same JSON contract",
                                effectiveModel,
                                node.Name);
                            stopwatch.Start();
                            continue;
                        }
                        _cpuGrammarRecoveryUntil.TryRemove(CpuGrammarRecoveryKey(node, request, executionSettings), out _);
                        _logger.LogWarning(
                            "Ollama grammar runtime error for {Model} on {Node}; CPU recovery failed or placement is explicit, stopping unchanged retries",
                            effectiveModel,
                            node.Name);

                        return CreateErrorResponse(effectiveModel, nonStreamingError, (int)stopwatch.ElapsedMilliseconds);
                    }

                    // Shares tokenRepeatRetryCount with the streamed path, so both transports draw
                    // on a single retry allowance per call.
                    if (IsTokenRepeatLimitError(nonStreamingResponse.StatusCode, responseContent))
                    {
                        var recoveryExecutionSettings = PrepareTokenRepeatRecovery(request, executionSettings, ref tokenRepeatRetryCount);
                        if (recoveryExecutionSettings is not null)
                        {
                            executionSettings = recoveryExecutionSettings;
                            _logger.LogWarning(
                                "Ollama token repeat limit reached for {Model} on {Node}; retry {RetryAttempt}/{MaxRetries} with repeat/presence penalty",
                                effectiveModel,
                                node.Name,
                                tokenRepeatRetryCount,
                                MaxRequestAttempts - 1);
                            stopwatch.Start();
                            continue;
                        }

                        _logger.LogWarning(
                            "Ollama token repeat limit reached for {Model} on {Node}; recovery failed, stopping unchanged retries",
                            effectiveModel,
                            node.Name);

                        return CreateErrorResponse(effectiveModel, nonStreamingError, (int)stopwatch.ElapsedMilliseconds);
                    }

                    // Ends the call without retry and counts the failure against the node.
                    if (IsPermanentModelErrorResponse(nonStreamingResponse.StatusCode, responseContent))
                    {
                        node.MarkFailure(nonStreamingError);
                        _logger.LogError(
                            "Ollama API model error on {Node}: {StatusCode} - {Content}",
                            node.Name,
                            nonStreamingResponse.StatusCode,
                            responseContent);
                        return CreateErrorResponse(effectiveModel, nonStreamingError, (int)stopwatch.ElapsedMilliseconds);
                    }

                    // Advances attempt and defers the backoff to the next pass, after the new
                    // lease.
                    if (IsTransientStatusCode(nonStreamingResponse.StatusCode) && attempt < MaxRequestAttempts)
                    {
                        node.MarkFailure(nonStreamingError);
                        _logger.LogWarning(
                            "Ollama transient API error on {Node}: {Status} for {Model}; retrying another node/attempt",
                            node.Name,
                            nonStreamingResponse.StatusCode,
                            effectiveModel);
                        attempt++;
                        retryDelayPending = true;
                        continue;
                    }

                    _logger.LogError(
                        "Ollama API error on {Node}: {StatusCode} - {Content}",
                        node.Name,
                        nonStreamingResponse.StatusCode,
                        responseContent);
                    return CreateErrorResponse(effectiveModel, nonStreamingError, (int)stopwatch.ElapsedMilliseconds);
                }
                finally
                {
                    // Runs in finally on every pass, whether the pass returns, loops or throws,
                    // because each pass builds its own client for the leased node's endpoint.
                    client.Dispose();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation of the effective token is rethrown without marking the node failed.
                // An OperationCanceledException raised while ct is not cancelled falls through to
                // the filters below.
                throw;
            }
            catch (Exception ex) when (IsTransientError(ex) && ex is not OllamaHeadersTimeoutException && attempt < MaxRequestAttempts)
            {
                // Reached only for a transient exception with attempts left, headers timeouts
                // excluded. A spent budget still ends the call here with the exception message
                // instead of retrying.
                if (physicalBudget?.Exhausted == true)
                {
                    return CreateErrorResponse(
                        effectiveModel,
                        ex.Message,
                        (int)stopwatch.ElapsedMilliseconds);
                }

                // Charges the failure to the node and schedules the backoff for the next pass.
                node.MarkFailure(ex.Message);
                _logger.LogWarning(
                    "Ollama transient error on {Node} (attempt {Attempt}/{MaxAttempts}): {Message}",
                    node.Name,
                    attempt,
                    MaxRequestAttempts,
                    ex.Message);
                attempt++;
                retryDelayPending = true;
            }
            catch
            {
                // Covers everything not handled above, including headers timeouts and transient
                // exceptions on the last attempt. It marks the node failed and rethrows the
                // original exception.
                node.MarkFailure("unhandled exception");
                throw;
            }
        }

        stopwatch.Stop();

        throw new TimeoutException($"Ollama failed after {MaxRequestAttempts} attempts for model {effectiveModel}");
    }
}
