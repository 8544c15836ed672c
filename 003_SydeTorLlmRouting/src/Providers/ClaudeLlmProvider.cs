/*
 * The hosted Claude API through its OpenAI-compatible chat endpoint. The provider name "Claude" is
 * the one the settings store keys and default models under.
 */
using Microsoft.Extensions.Logging;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

public sealed class ClaudeLlmProvider(ILogger<ClaudeLlmProvider> logger, ILlmApiKeyProvider keys, IHttpClientFactory http)
    : OpenAILlmProvider(logger, keys, http)
{
    public override string ProviderName => "Claude";
    protected override string BaseUrl => "https://api.anthropic.com/v1";
    protected override string DefaultModel => "claude-haiku-4-5-20251001";
    protected override IReadOnlyList<string> DefaultModels => ["claude-haiku-4-5-20251001", "claude-sonnet-4-5", "claude-opus-4-1"];
    protected override IReadOnlyList<string> CatalogModelPrefixes => ["claude-"];
    protected override IReadOnlyList<string> VisionModels => ["claude-"];
    public override bool SupportsEmbeddings => false;
    public override string? DefaultEmbeddingModel => null;
}
