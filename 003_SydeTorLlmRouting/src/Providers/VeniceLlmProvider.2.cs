/*
 * Adapts the OpenAI-compatible provider to Venice by overriding its endpoint, model lists and
 * capabilities. When the options leave Endpoint or DefaultModel null, built-in values are used.
 * The default and preferred lists hold only the default model, and no catalog prefixes or vision
 * models are declared.
 */
using System.Net.Http;
using SydeTor.LlmRouting.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Venice.ai provider using its OpenAI-compatible API.
/// </summary>
public sealed class VeniceLlmProvider(
    ILogger<VeniceLlmProvider> logger,
    ILlmApiKeyProvider keys,
    IHttpClientFactory http,
    IOptions<VeniceProviderOptions> options) : OpenAILlmProvider(logger, keys, http)
{
    private readonly VeniceProviderOptions _options = options.Value;

    public override string ProviderName => "Venice";
    /// <summary>
    /// A trailing slash in a configured endpoint is removed, so ".../v1/" becomes ".../v1".
    /// </summary>
    protected override string BaseUrl => (_options.Endpoint ?? "https://api.venice.ai/api/v1").TrimEnd('/');
    protected override string DefaultModel => _options.DefaultModel ?? "zai-org-glm-5-2";
    protected override IReadOnlyList<string> DefaultModels => [DefaultModel];
    protected override IReadOnlyList<string> PreferredModels => [DefaultModel];
    protected override IReadOnlyList<string> CatalogModelPrefixes => Array.Empty<string>();
    protected override IReadOnlyList<string> VisionModels => Array.Empty<string>();
    /// <summary>
    /// Vision and embeddings are reported as unsupported for every model.
    /// </summary>
    public override bool SupportsVision(string model) => false;
    public override bool SupportsEmbeddings => false;
    public override string? DefaultEmbeddingModel => null;
    /// <summary>
    /// Any name that is not blank is accepted, with no check against a catalog.
    /// </summary>
    public override bool SupportsModel(string model) => !string.IsNullOrWhiteSpace(model);
}
