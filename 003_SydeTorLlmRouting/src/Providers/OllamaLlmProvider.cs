/*
 * Builds a batch of embeddings by calling the single-text embedding method once per text, awaiting
 * each call before starting the next, so requests never overlap.
 */
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

public partial class OllamaLlmProvider : ILlmModelCapabilityEvidenceProvider, ILlmProvider, ILlmModelCatalogProvider, IOllamaModelWarmup, ILlmProviderRuntimeReadiness, ILlmProviderExecutionContract, IToolUseProviderSource, ILocalRuntimeServerChangeObserver
{

    public async Task<List<LlmEmbeddingResponse>> GenerateEmbeddingsAsync(
        IList<string> texts,
        string model,
        Dictionary<string, object>? executionSettings = null)
    {
        var responses = new List<LlmEmbeddingResponse>();

        foreach (var text in texts)
        {
            // Results line up one to one with the input order; an exception here ends the loop,
            // dropping earlier results and leaving later texts unsent.
            var resp = await GenerateEmbeddingAsync(text, model, executionSettings).ConfigureAwait(false);
            responses.Add(resp);
        }

        // An empty input returns an empty list without any call.
        return responses;
    }
}
