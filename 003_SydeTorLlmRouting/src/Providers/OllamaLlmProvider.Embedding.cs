/*
 * Produces one embedding vector for a text through an Ollama node and returns an
 * LlmEmbeddingResponse that holds either the vector or an error message, so most failures are not
 * thrown. The model name is resolved first, and cloud-backed models are rejected for LocalOnly
 * requests. Then the model is confirmed as installed, and it is pulled first when auto-pull is
 * enabled. Each of up to three attempts leases a node, re-checks locality and the installed
 * artifact digest, holds an artifact admission across the HTTP call, and posts to the embed
 * endpoint, switching to the legacy endpoint when the reply calls for it. After a successful reply
 * the artifact is checked again, so a vector from a changed model is discarded and retried.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Serialization;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers
{
    public partial class OllamaLlmProvider
    {
        /// <summary>
        /// Policy, availability, API and unexpected errors become failure responses. Cancellation
        /// of the token from ProtectPower is rethrown, and any exception raised before the retry
        /// loop is not caught here and propagates.
        /// </summary>
        public async Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(
            string text,
            string model,
            Dictionary<string, object>? executionSettings = null)
        {
            // The stopwatch runs across all attempts, so ResponseTimeMs on a late failure includes
            // the time spent on earlier attempts.
            var sw = Stopwatch.StartNew();
            // ProtectPower receives the interactivity and cancellation token carried in
            // executionSettings and yields ollamaToken, which every later await and cancellation
            // check uses; the returned scope may be null, hence the null-conditional dispose in
            // finally.
            var _stickyScope = ProtectPower(
                LlmReservedExecutionSettings.GetRequestInteractivity(executionSettings),
                LlmReservedExecutionSettings.GetRequestCancellationToken(executionSettings),
                out var ollamaToken);
            try
            {
                // Checked before any network work, so an already-cancelled request throws without
                // contacting Ollama.
                ollamaToken.ThrowIfCancellationRequested();

                // Attempts are numbered 0 to 2. Every retry guard below compares against
                // maxAttempts - 1, which is 2, so the last attempt never continues and returns its
                // error instead.
                const int maxAttempts = 3;
                // The current endpoint is always tried first; the legacy path is used only when
                // ShouldUseLegacyEmbeddingEndpoint accepts the first reply.
                const string apiPath = "/api/embed";
                const string legacyApiPath = "/api/embeddings";
                // When present, this digest pins the exact model artifact; when null, the per-node
                // digest comparison and the placement lookup are skipped.
                var expectedArtifactDigest = LlmReservedExecutionSettings
                    .GetExpectedModelArtifactDigest(executionSettings);

                // Any model not accepted as a supported migration model, null included, is
                // replaced by the fixed default "qwen3-embedding:0.6b"; an accepted name is
                // trimmed, so " name " becomes "name".
                var requestedModel = EmbeddingModelDefaults.IsSupportedMigrationModel(model)
                    ? model!.Trim()
                    : "qwen3-embedding:0.6b";

                var requestedModelName = requestedModel;

                // Locality is enforced twice: here by model name alone before any network call,
                // and again per leased node inside the loop.
                var localOnly = LlmReservedExecutionSettings.GetRequestPrivacyClass(executionSettings) == LlmPrivacyClass.LocalOnly;
                if (localOnly && OllamaModelLocalityPolicy.IsCloudBacked(requestedModelName))
                {
                    // Stopping here makes ResponseTimeMs reflect only the settings checks done so
                    // far.
                    sw.Stop();
                    return new LlmEmbeddingResponse
                    {
                        Success = false,
                        Provider = ProviderName,
                        Model = requestedModelName,
                        ErrorMessage = $"Ollama cloud-backed model '{requestedModelName}' cannot satisfy LocalOnly privacy.",
                        ResponseTimeMs = (int)sw.ElapsedMilliseconds
                    };
                }

                // Trimmed once to MaxEmbeddingPromptChars. The retry loop may shorten it further
                // to FallbackEmbeddingPromptChars, and that shorter text then carries into every
                // later attempt.
                var promptText = TrimEmbeddingPrompt(text, MaxEmbeddingPromptChars);

                // Availability is checked once per call, not per attempt, and the token is checked
                // again afterwards in case cancellation arrived during the listing.
                var availableModelNames = await TryGetAvailableModelsAsync(ollamaToken).ConfigureAwait(false);
                ollamaToken.ThrowIfCancellationRequested();
                var availability = ClassifyEmbeddingModel(availableModelNames, requestedModelName);
                // Auto-pull is tried only for Missing; RuntimeUnreachable and any other state go
                // straight to the failure below.
                if (availability == EmbeddingModelAvailability.Missing && _options.AutoPullEmbeddingModel)
                {
                    _logger.LogWarning("Pinned Ollama embedding model {Model} is not installed; attempting automatic pull before failing embedding request", requestedModelName);
                    availability = await EnsureEmbeddingModelAvailabilityAsync(requestedModelName, ollamaToken).ConfigureAwait(false);
                }
                // Any state other than Available ends the call. An unreachable runtime gets the
                // start-Ollama message and every other state gets the pull hint; this response
                // reports ResponseTimeMs as 0.
                if (availability != EmbeddingModelAvailability.Available)
                {
                    return new LlmEmbeddingResponse
                    {
                        Success = false,
                        Provider = ProviderName,
                        Model = requestedModelName,
                        ErrorMessage = availability == EmbeddingModelAvailability.RuntimeUnreachable
                            ? "Ollama is not running or no configured Ollama node is reachable. Start Ollama and try again."
                            : $"Embedding model '{requestedModelName}' not installed. Pull it with: ollama pull {requestedModelName}",
                        ResponseTimeMs = 0
                    };
                }

                // Each pass acquires a fresh node lease, and the using declaration releases it at
                // the end of the pass, including on continue, so a retry can land on a different
                // node.
                for (var attempt = 0; attempt <= maxAttempts - 1; attempt++)
                {
                    sw.Start();
                    using var lease = await AcquireNodeLeaseAsync(executionSettings, ollamaToken).ConfigureAwait(false);
                    var node = lease.Node;
                    try
                    {
                        if (localOnly)
                        {
                            // A non-null string is the rejection message; it ends the whole call
                            // at once without trying another node.
                            var localOnlyRejection = await ResolveExecutionFailureAsync(
                                node,
                                requestedModelName,
                                requireArtifact: true,
                                ollamaToken).ConfigureAwait(false);
                            if (localOnlyRejection != null)
                            {
                                sw.Stop();
                                return new LlmEmbeddingResponse
                                {
                                    Success = false,
                                    Provider = ProviderName,
                                    Model = requestedModelName,
                                    ErrorMessage = localOnlyRejection,
                                    ResponseTimeMs = (int)sw.ElapsedMilliseconds
                                };
                            }

                        }

                        if (expectedArtifactDigest != null)
                        {
                            var installedArtifactStatus = await GetInstalledArtifactDigestAsync(
                                node,
                                requestedModelName,
                                ollamaToken).ConfigureAwait(false);
                            // The expected digest is compared ordinally against the normalized
                            // installed digest, so a missing artifact or any differing digest
                            // counts as a mismatch. On attempt 0 or 1 the mismatch moves on to the
                            // next attempt; on attempt 2 it is returned as the error.
                            if (!installedArtifactStatus.Available
                                || !string.Equals(
                                    expectedArtifactDigest,
                                    EmbeddingModelIdentity.NormalizeDigest(installedArtifactStatus.Digest),
                                    StringComparison.Ordinal))
                            {
                                // "missing" is shown when no digest was reported, and the label
                                // suffix is added only when a label exists.
                                var observedDigest = installedArtifactStatus.Digest ?? "missing";
                                var observedLabel = installedArtifactStatus.Label is { } label
                                    ? $" ({label})"
                                    : string.Empty;
                                var error = $"Ollama embedding artifact mismatch for '{requestedModelName}': " +
                                    $"expected {expectedArtifactDigest}, observed {observedDigest}{observedLabel}. " +
                                    "Inference was blocked to prevent mixing vector spaces. Reinstall the approved model " +
                                    "or start a fresh embedding rebuild with the newly approved digest.";
                                _logger.LogError("{Error}", error);
                                node.MarkFailure(error);
                                if (attempt >= maxAttempts - 1)
                                {
                                    sw.Stop();
                                    return new LlmEmbeddingResponse
                                    {
                                        Success = false,
                                        Provider = ProviderName,
                                        Model = requestedModelName,
                                        ErrorMessage = error,
                                        ResponseTimeMs = (int)sw.ElapsedMilliseconds
                                    };
                                }
                                continue;
                            }
                        }

                        // Keep the admitted snapshot open for the complete model-server
                        // request, not merely for the initial status check.
                        using var artifactLease = await AdmitArtifactAsync(
                            node,
                            requestedModelName,
                            ollamaToken).ConfigureAwait(false);

                        // The timeout comes from the execution settings, and the client is tied to
                        // the node endpoint through sessionOwner. pinnedDispatch is true only when
                        // an admission lease exists and names a required digest.
                        using var httpClient = CreateHttpClient(
                            ResolveEmbeddingTimeout(executionSettings),
                            verifiedLocal: artifactLease?.RequiredDigest is not null,
                            endpoint: node.Endpoint);

                        // Placement stays null unless a placement service is configured, an
                        // expected digest is supplied and the provider name is a local daemon;
                        // while it is null, NumGpu and NumThread stay null too.
                        OllamaEmbeddingPlacement? placement = null;
                        if (_embeddingPlacement is not null
                            && expectedArtifactDigest is not null
                            && OllamaProviderFamily.IsLocalDaemon(ProviderName))
                        {
                            placement = await _embeddingPlacement.ResolveAsync(
                                node.Endpoint, requestedModelName, expectedArtifactDigest, ollamaToken).ConfigureAwait(false);
                        }
                        // NumContext is fixed at 2048 for every request, whatever limit was used
                        // to trim the prompt.
                        var embedOptions = new OllamaEmbeddingOptions
                        {
                            NumContext = 2048,
                            NumGpu = placement?.GpuLayers,
                            NumThread = placement?.CpuThreads
                        };

                        // The current endpoint takes the text as Input, and "20m" is passed to
                        // ResolveKeepAlive as the fallback keep-alive.
                        var requestPayload = new OllamaEmbedRequest
                        {
                            Model = requestedModelName,
                            Input = promptText,
                            KeepAlive = ResolveKeepAlive(executionSettings, "20m"),
                            Options = embedOptions
                        };

                        var json = JsonSerializer.Serialize(requestPayload);
                        using var request = new HttpRequestMessage(HttpMethod.Post, $"{node.Endpoint}{apiPath}");
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                        using var embedResponse = await httpClient.SendAsync(request, ollamaToken).ConfigureAwait(false);
                        // The body is read before the status is checked, because both the
                        // legacy-endpoint decision and the error handling inspect its content.
                        var responseContent = await embedResponse.Content.ReadAsStringAsync(ollamaToken).ConfigureAwait(false);

                        if (ShouldUseLegacyEmbeddingEndpoint(embedResponse.StatusCode, responseContent))
                        {
                            // The legacy request carries the same text as Prompt, with the same
                            // options and keep-alive.
                            var legacyRequestPayload = new OllamaLegacyEmbeddingRequest
                            {
                                Model = requestedModelName,
                                Prompt = promptText,
                                KeepAlive = ResolveKeepAlive(executionSettings, "20m"),
                                Options = embedOptions
                            };

                            var legacyJson = JsonSerializer.Serialize(legacyRequestPayload);
                            // The admitted artifact is verified again before the second request,
                            // because the first request has run since admission.
                            await EnsureOllamaTextArtifactAsync(
                                node, requestedModelName, ollamaToken, artifactLease).ConfigureAwait(false);
                            using var legacyEmbedResponse = await httpClient.PostAsync(
                                $"{node.Endpoint}{legacyApiPath}",
                                new StringContent(legacyJson, Encoding.UTF8, "application/json"),
                                ollamaToken).ConfigureAwait(false);
                            var legacyContent = await legacyEmbedResponse.Content.ReadAsStringAsync(ollamaToken).ConfigureAwait(false);

                            if (legacyEmbedResponse.IsSuccessStatusCode)
                            {
                                // Even after a successful HTTP reply the artifact is checked
                                // again, so a vector computed while the model changed is
                                // discarded. The node is marked failed and the next attempt runs,
                                // unless this was attempt 2.
                                var legacyArtifactChange = await VerifyEmbeddingArtifactUnchangedAsync(
                                    node, requestedModelName, expectedArtifactDigest, ollamaToken).ConfigureAwait(false);
                                if (legacyArtifactChange is not null)
                                {
                                    node.MarkFailure(legacyArtifactChange);
                                    if (attempt >= maxAttempts - 1)
                                    {
                                        sw.Stop();
                                        return new LlmEmbeddingResponse
                                        {
                                            Success = false,
                                            Provider = ProviderName,
                                            Model = requestedModelName,
                                            ErrorMessage = legacyArtifactChange,
                                            ResponseTimeMs = (int)sw.ElapsedMilliseconds
                                        };
                                    }
                                    continue;
                                }

                                // The legacy reply holds a single Embedding vector, whereas the
                                // current reply's Embeddings list is reduced to its first entry.
                                var legacyResult = JsonSerializer.Deserialize<OllamaLegacyEmbeddingResponse>(
                                    legacyContent,
                                    SwarmJsonOptions.ExternalApi);

                                return CreateEmbeddingSuccessResponse(
                                    legacyResult?.Embedding,
                                    requestedModelName,
                                    promptText,
                                    sw,
                                    node);
                            }

                            // A non-success legacy reply ends the call immediately, with its body
                            // cut to 500 characters, and is never retried.
                            return CreateEmbeddingFailureResponse(
                                requestedModelName,
                                $"API error: {(int)legacyEmbedResponse.StatusCode} {legacyEmbedResponse.StatusCode} - {TrimApiErrorContent(legacyContent, 500)}",
                                sw,
                                node,
                                "legacy embedding endpoint failed");
                        }

                        // Stopped before the post-success artifact check, so that check's time is
                        // left out of ResponseTimeMs on the current-endpoint path.
                        sw.Stop();

                        if (embedResponse.IsSuccessStatusCode)
                        {
                            // The same post-success artifact check as on the legacy path: a
                            // changed artifact marks the node failed and retries until attempt 2.
                            var successArtifactChange = await VerifyEmbeddingArtifactUnchangedAsync(
                                node, requestedModelName, expectedArtifactDigest, ollamaToken).ConfigureAwait(false);
                            if (successArtifactChange is not null)
                            {
                                node.MarkFailure(successArtifactChange);
                                if (attempt >= maxAttempts - 1)
                                {
                                    return new LlmEmbeddingResponse
                                    {
                                        Success = false,
                                        Provider = ProviderName,
                                        Model = requestedModelName,
                                        ErrorMessage = successArtifactChange,
                                        ResponseTimeMs = (int)sw.ElapsedMilliseconds
                                    };
                                }
                                continue;
                            }

                            var result = JsonSerializer.Deserialize<OllamaEmbeddingResponse>(responseContent, SwarmJsonOptions.ExternalApi);
                            return CreateEmbeddingSuccessResponse(
                                result?.Embeddings?.FirstOrDefault(),
                                requestedModelName,
                                promptText,
                                sw,
                                node);
                        }

                        var apiError = BuildApiError(embedResponse.StatusCode, responseContent);
                        var isResourceExhaustion = IsResourceExhaustion(responseContent);
                        // Retries happen only for transient status codes whose body does not
                        // signal resource exhaustion, and only while attempts remain; a
                        // resource-exhaustion body fails at once even under a transient code.
                        if (IsTransientStatusCode(embedResponse.StatusCode) && !isResourceExhaustion && attempt < maxAttempts - 1)
                        {
                            // A context overflow retries with the text cut to
                            // FallbackEmbeddingPromptChars and without marking the node failed. If
                            // trimming does not shorten the text, the overflow is handled as an
                            // ordinary transient error.
                            if (IsEmbeddingContextOverflow(responseContent))
                            {
                                var shortened = TrimEmbeddingPrompt(promptText, FallbackEmbeddingPromptChars);
                                if (shortened.Length < promptText.Length)
                                {
                                    _logger.LogWarning("Ollama embedding input exceeded context on {Node} for {Model}; retrying with shortened input ({OriginalLength}->{NewLength} chars)", node.Name, requestedModelName, promptText.Length, shortened.Length);
                                    promptText = shortened;
                                    continue;
                                }
                            }

                            // Other transient failures record the error on the node before the
                            // next attempt.
                            node.MarkFailure(apiError);
                            _logger.LogWarning("Ollama embedding transient API error on {Node}: {Status} for {Model}; retrying", node.Name, embedResponse.StatusCode, requestedModelName);
                            continue;
                        }

                        // The node is marked failed for every non-retried API error before the
                        // failure is returned.
                        node.MarkFailure(apiError);

                        _logger.LogError("Ollama embedding error on {Node}: {StatusCode} - {Content}", node.Name, embedResponse.StatusCode, responseContent);
                        return new LlmEmbeddingResponse
                        {
                            Success = false,
                            Provider = ProviderName,
                            Model = requestedModelName,
                            ErrorMessage = apiError,
                            ResponseTimeMs = (int)sw.ElapsedMilliseconds
                        };
                    }
                    catch (OperationCanceledException) when (ollamaToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex) when (IsTransientError(ex) && attempt < maxAttempts - 1)
                    {
                        node.MarkFailure(ex.Message);
                        _logger.LogWarning("Ollama embedding transient error on {Node} (attempt {Attempt}/{MaxAttempts}): {Message}", node.Name, attempt + 1, maxAttempts, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception becomes a failure response that carries its message
                        // instead of propagating.
                        sw.Stop();
                        node.MarkFailure(ex.Message);
                        _logger.LogError(ex, "Error generating embedding with Ollama on {Node}", node.Name);
                        return new LlmEmbeddingResponse
                        {
                            Success = false,
                            Provider = ProviderName,
                            Model = requestedModelName,
                            ErrorMessage = ex.Message,
                            ResponseTimeMs = (int)sw.ElapsedMilliseconds
                        };
                    }
                }

                // Reached only if the final pass ends in continue, which every retry guard above
                // prevents on attempt 2.
                sw.Stop();
                return new LlmEmbeddingResponse
                {
                    Success = false,
                    Provider = ProviderName,
                    Model = requestedModelName,
                    ErrorMessage = $"Ollama embedding failed after {maxAttempts} attempts",
                    ResponseTimeMs = (int)sw.ElapsedMilliseconds
                };
            }
            finally
            {
                // Runs on every exit, including early returns and rethrown cancellation, so the
                // scope from ProtectPower never outlives the call.
                _stickyScope?.Dispose();
            }
        }
    }
}
