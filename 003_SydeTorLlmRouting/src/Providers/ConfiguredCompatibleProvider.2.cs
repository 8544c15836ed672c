/*
 * Wraps a user-configured OpenAI-compatible endpoint as a routing provider, taking the endpoint,
 * model, provider name and key requirement from one ConfiguredModelSource. Create picks the
 * concrete type. The constructor validates the source and builds a tool-use client aimed at the
 * same base URL. The overrides report a single model with no vision or embedding support.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.ToolUse;

namespace SydeTor.LlmRouting.Providers;

/// <summary>OpenAI-compatible provider for a user-configured endpoint and model ID.</summary>
public class ConfiguredCompatibleProvider : OpenAILlmProvider, IToolUseProviderSource
{
    private readonly ConfiguredModelSource source;
    public static ConfiguredCompatibleProvider Create(ConfiguredModelSource source,
        ILlmApiKeyProvider keys, IHttpClientFactory http, ILoggerFactory logging)
    {
        // Sources that need no key get the private subclass, whose only addition is the
        // ICredentialFreeLlmProvider marker.
        return !source.RequiresApiKey ? new CredentialFree(source, keys, http, logging)
            : new ConfiguredCompatibleProvider(source, keys, http, logging);
    }

    protected ConfiguredCompatibleProvider(ConfiguredModelSource source, ILlmApiKeyProvider keys,
        IHttpClientFactory http, ILoggerFactory logging)
        : base(logging.CreateLogger<ConfiguredCompatibleProvider>(), keys, http)
    {
        source.Validate();
        // This must be set before the next statement, because BaseUrl reads this field.
        this.source = source;
        ToolUseProvider = new OpenAIStyleToolUseProvider(source.Provider, BaseUrl + "/chat/completions",
            async ct => source.RequiresApiKey
                ? new AuthenticationHeaderValue("Bearer", await GetApiKeyAsync().WaitAsync(ct))
                : null,
            http, logging.CreateLogger<OpenAIStyleToolUseProvider>());
    }

    public override string ProviderName => source.Provider;
    protected override bool RequiresApiKey => source.RequiresApiKey;
    protected override string BaseUrl => source.Endpoint.TrimEnd('/');
    protected override string DefaultModel => source.Model;
    protected override IReadOnlyList<string> DefaultModels =>
        string.IsNullOrWhiteSpace(source.Model) ? [] : [source.Model];
    protected override IReadOnlyList<string> CatalogModelPrefixes => [];
    protected override IReadOnlyList<string> PreferredModels => DefaultModels;
    protected override IReadOnlyList<string> VisionModels => [];
    public override bool SupportsVision(string model) => false;
    public override bool SupportsEmbeddings => false;
    public override string? DefaultEmbeddingModel => null;
    /// <summary>
    /// Any non-blank ID is accepted, since no model catalog is consulted here.
    /// </summary>
    public override bool SupportsModel(string model) => !string.IsNullOrWhiteSpace(model);
    protected override void ApplyDefaultRequestHeaders(HttpClient client, string apiKey)
    {
        // Keyless sources skip the base headers entirely, even when a key string is passed in.
        if (source.RequiresApiKey) base.ApplyDefaultRequestHeaders(client, apiKey);
    }
    public IToolUseProvider ToolUseProvider { get; }

    private sealed class CredentialFree(ConfiguredModelSource source, ILlmApiKeyProvider keys,
        IHttpClientFactory http, ILoggerFactory logging)
        : ConfiguredCompatibleProvider(source, keys, http, logging), ICredentialFreeLlmProvider;
}
