/*
 * Configures the OpenAI-compatible base provider for one hosted service, taking its defaults from
 * the service's direct-API provider pack. VeniceProviderOptions can override the endpoint and the
 * default model.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Direct client for Venice.ai OpenAI-compatible inference.</summary>
public sealed class VeniceLlmProvider : OpenAILlmProvider
{
    private static readonly ProviderPacks.DirectApiProviderPack Pack =
        ProviderPacks.ProviderPackCatalog.GetRequired("Venice").DirectApi;
    private readonly VeniceProviderOptions _options;

    public VeniceLlmProvider(
        ILogger<VeniceLlmProvider> logger,
        ILlmApiKeyProvider keys,
        IHttpClientFactory http,
        IOptions<VeniceProviderOptions> options)
        : base(logger, keys, http)
    {
        _options = options.Value;
    }

    public override string ProviderName => "Venice";
    /// <summary>
    /// A blank endpoint falls back to the pack's URL. A trailing slash is removed in both cases, so
    /// an endpoint ending in "/v1/" becomes "/v1".
    /// </summary>
    protected override string BaseUrl =>
        (string.IsNullOrWhiteSpace(_options.Endpoint) ? Pack.BaseUrl : _options.Endpoint).TrimEnd('/');
    /// <summary>
    /// Only null falls back to the pack default; an empty configured model is used as it is.
    /// </summary>
    protected override string DefaultModel => _options.DefaultModel ?? Pack.DefaultModel;
    /// <summary>
    /// A configured default that is missing from the pack list is placed first, so a custom "m1"
    /// gives ["m1", then the pack models]. A case-insensitive match leaves the list unchanged.
    /// </summary>
    protected override IReadOnlyList<string> DefaultModels =>
        Pack.DefaultModels.Contains(DefaultModel, StringComparer.OrdinalIgnoreCase)
            ? Pack.DefaultModels
            : [DefaultModel, .. Pack.DefaultModels];
    protected override IReadOnlyList<string> PreferredModels => Pack.PreferredModels;
    protected override IReadOnlyList<string> CatalogModelPrefixes => Pack.CatalogModelPrefixes;
    protected override IReadOnlyList<string> VisionModels => Pack.VisionModelPatterns;
    /// <summary>
    /// Vision is reported as unsupported for every model, whatever VisionModels lists.
    /// </summary>
    public override bool SupportsVision(string model) => false;
    public override bool SupportsEmbeddings => false;
    public override string? DefaultEmbeddingModel => null;
    /// <summary>
    /// Any non-blank model name is accepted, not only names from the catalog.
    /// </summary>
    public override bool SupportsModel(string model) => !string.IsNullOrWhiteSpace(model);
}
