/*
 * Builds a chat provider from a user-configured OpenAI-compatible source, pointing the base
 * provider's name, endpoint and default model at that source. Create returns a plain instance when
 * the source needs an API key, and a nested subclass that also carries ICredentialFreeLlmProvider
 * when it does not. The constructor validates the source, then wires a tool-use provider to the
 * same endpoint's /chat/completions. That provider sends a Bearer header only when a key is
 * required.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.ToolUse;

namespace SydeTor.LlmRouting.Providers;

public class ConfiguredCompatibleProvider : OpenAILlmProvider, IToolUseProviderSource
{
    private readonly ConfiguredModelSource source;
    public static ConfiguredCompatibleProvider Create(ConfiguredModelSource source, ILlmApiKeyProvider keys, IHttpClientFactory http, Microsoft.Extensions.Logging.ILoggerFactory logging)
        => source.RequiresApiKey ? new ConfiguredCompatibleProvider(source, keys, http, logging) : new CredentialFree(source, keys, http, logging);

    protected ConfiguredCompatibleProvider(ConfiguredModelSource source, ILlmApiKeyProvider keys, IHttpClientFactory http, Microsoft.Extensions.Logging.ILoggerFactory logging) : base(logging.CreateLogger<ConfiguredCompatibleProvider>(), keys, http)
    {
        source.Validate(); this.source = source;
        // BaseUrl reads source, so source must be assigned on the previous line before this call.
        ToolUseProvider = new OpenAIStyleToolUseProvider(source.Provider, BaseUrl + "/chat/completions",
            async ct => source.RequiresApiKey ? new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await GetApiKeyAsync().WaitAsync(ct)) : null,
            http, logging.CreateLogger<OpenAIStyleToolUseProvider>(), requiresReasoningEcho: true, maxRetries: 3, echoReasoning: source.PreserveReasoning);
    }
    public override string ProviderName => source.Provider;
    protected override bool RequiresApiKey => source.RequiresApiKey;
    /// <summary>
    /// Trailing slashes are trimmed so that an endpoint ending in /v1/ gives
    /// .../v1/chat/completions, not a double slash.
    /// </summary>
    protected override string BaseUrl => source.Endpoint.TrimEnd('/');
    protected override string DefaultModel => source.Model;
    /// <summary>
    /// A blank configured model yields an empty list, which PreferredModels also returns.
    /// </summary>
    protected override IReadOnlyList<string> DefaultModels => string.IsNullOrWhiteSpace(source.Model) ? [] : [source.Model];
    protected override IReadOnlyList<string> CatalogModelPrefixes => [];
    protected override IReadOnlyList<string> PreferredModels => DefaultModels;
    protected override IReadOnlyList<string> VisionModels => [];
    /// <summary>
    /// Images are allowed only for the configured model, compared case-insensitively.
    /// </summary>
    public override bool SupportsVision(string model) => source.SupportsImages && string.Equals(source.Model, model, StringComparison.OrdinalIgnoreCase);
    public override bool SupportsEmbeddings => false;
    public override string? DefaultEmbeddingModel => null;
    /// <summary>
    /// Any non-blank model name is accepted, so requests may name models other than the configured
    /// one.
    /// </summary>
    public override bool SupportsModel(string model) => !string.IsNullOrWhiteSpace(model);
    /// <summary>
    /// When no key is required, the base headers are skipped entirely, so no authorization is
    /// added.
    /// </summary>
    protected override void ApplyDefaultRequestHeaders(HttpClient client, string apiKey) { if (source.RequiresApiKey) base.ApplyDefaultRequestHeaders(client, apiKey); }
    private sealed class CredentialFree : ConfiguredCompatibleProvider, ICredentialFreeLlmProvider { public CredentialFree(ConfiguredModelSource source, ILlmApiKeyProvider keys, IHttpClientFactory http, Microsoft.Extensions.Logging.ILoggerFactory logging) : base(source, keys, http, logging) { } }
    public IToolUseProvider ToolUseProvider { get; }
}
