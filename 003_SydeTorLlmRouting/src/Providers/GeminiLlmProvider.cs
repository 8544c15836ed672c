/*
 * The hosted Gemini API through its OpenAI-compatible endpoint. The provider name "Gemini" is the
 * one the settings store keys and default models under.
 */
using Microsoft.Extensions.Logging;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

public sealed class GeminiLlmProvider(ILogger<GeminiLlmProvider> logger, ILlmApiKeyProvider keys, IHttpClientFactory http)
    : OpenAILlmProvider(logger, keys, http)
{
    public override string ProviderName => "Gemini";
    protected override string BaseUrl => "https://generativelanguage.googleapis.com/v1beta/openai";
    protected override string DefaultModel => "gemini-2.5-flash";
    protected override IReadOnlyList<string> DefaultModels => ["gemini-2.5-flash", "gemini-2.5-pro", "gemini-2.5-flash-lite"];
    protected override IReadOnlyList<string> CatalogModelPrefixes => ["gemini-", "models/gemini-"];
    protected override IReadOnlyList<string> VisionModels => ["gemini-"];
    public override bool SupportsEmbeddings => false;
    public override string? DefaultEmbeddingModel => null;
}
