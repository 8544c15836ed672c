namespace SydeTor.LlmRouting.Configuration;

/// <summary>
/// Configuration for the Venice.ai AI provider.
/// </summary>
/// <remarks>
/// Venice.ai serves LLMs through an OpenAI-compatible API. By default the
/// API key is resolved from the <c>VENICE_API_KEY</c> environment variable
/// so that secrets never live in source or checked-in configuration.
/// </remarks>
public class VeniceProviderOptions : LlmProviderOptionsBase
{
    /// <summary>
    /// Model used as a fallback when a request is declined. Leave empty to use
    /// the configured default model instead.
    /// </summary>
    public string DeclineFallbackModel { get; set; } = "venice-uncensored-1-2";

    /// <summary>
    /// These defaults apply until configuration binding overrides them.
    /// </summary>
    public VeniceProviderOptions()
    {
        // Only the variable name is stored here; the key itself is read from the environment.
        ApiKeyEnvironmentVariable = "VENICE_API_KEY";
        Endpoint = "https://api.venice.ai/api/v1";
        DefaultModel = "zai-org-glm-5-2";
        // Priority is set to 65 for this provider.
        Priority = 65;
    }
}
