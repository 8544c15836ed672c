namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Service for checking and managing LLM model capabilities
/// </summary>
public interface ILlmCapabilitiesService
{
    /// <summary>
    /// Check if a model supports vision
    /// </summary>
    bool SupportsVision(string provider, string model);
    
    /// <summary>
    /// Get all vision-capable models for a provider
    /// </summary>
    IEnumerable<string> GetVisionCapableModels(string provider);
    
    /// <summary>
    /// Get all available vision-capable providers
    /// </summary>
    IEnumerable<string> GetVisionCapableProviders();
    
    /// <summary>
    /// Refresh capabilities from providers
    /// </summary>
    Task RefreshCapabilitiesAsync();
    
    /// <summary>
    /// Get detailed capability information for a specific model
    /// </summary>
    LlmModelCapability GetModelCapability(string provider, string model);
}
