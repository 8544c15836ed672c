namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Service for managing LLM providers
/// </summary>
public interface ILlmProviderRegistry
{
    /// <summary>
    /// Register an LLM provider
    /// </summary>
    void RegisterProvider(ILlmProvider provider);
    
    /// <summary>
    /// Unregister an LLM provider
    /// </summary>
    bool UnregisterProvider(string providerName);
    
    /// <summary>
    /// Get a provider by name
    /// </summary>
    ILlmProvider? GetProvider(string providerName);
    
    /// <summary>
    /// Get all registered providers
    /// </summary>
    IEnumerable<ILlmProvider> GetAllProviders();
    
    /// <summary>
    /// Check if a provider is registered
    /// </summary>
    bool HasProvider(string providerName);
    
    /// <summary>
    /// Get all providers that support embeddings
    /// </summary>
    IEnumerable<ILlmProvider> GetEmbeddingCapableProviders();
}
