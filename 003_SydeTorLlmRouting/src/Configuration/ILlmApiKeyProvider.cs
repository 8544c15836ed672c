namespace SydeTor.LlmRouting.Configuration;

/// <summary>Supplies the stored API key for a provider name.</summary>
public interface ILlmApiKeyProvider
{
    /// <summary>The key, or null or empty when none is stored.</summary>
    Task<string?> GetApiKeyAsync(string providerName);

    Task<bool> HasApiKeyAsync(string providerName);
}
