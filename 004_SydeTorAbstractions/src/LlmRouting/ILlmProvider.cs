namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Interface for LLM providers
/// </summary>
public interface ILlmProvider
{
    /// <summary>
    /// The name of the provider (e.g., "openai", "anthropic")
    /// </summary>
    string ProviderName { get; }
    
    /// <summary>
    /// Generate a text response
    /// </summary>
    Task<LlmResponse> GenerateResponseAsync(
        string prompt,
        string model,
        Dictionary<string, object>? executionSettings = null);
    
    /// <summary>
    /// Generate a response with vision capabilities
    /// </summary>
    Task<LlmResponse> GenerateVisionResponseAsync(
        string prompt,
        string imageBase64,
        string model,
        Dictionary<string, object>? executionSettings = null);
    
    /// <summary>
    /// Check if a model is available
    /// </summary>
    bool SupportsModel(string model);
    
    /// <summary>
    /// Check if a model supports vision
    /// </summary>
    bool SupportsVision(string model);
    
    /// <summary>
    /// Get available models for this provider
    /// </summary>
    Task<List<string>> GetAvailableModelsAsync();
    
    /// <summary>
    /// Test connectivity and basic generation
    /// </summary>
    Task<(bool success, string message)> TestConnectivityAsync();

    /// <summary>
    /// Generate a response with streaming support.
    /// The onChunk callback fires for each token as it arrives from the provider.
    /// This streams from the provider API — chunks flow as the model generates them.
    /// </summary>
    Task<LlmResponse> GenerateStreamingResponseAsync(
        string prompt,
        string model,
        Func<string, Task> onChunk,
        Dictionary<string, object>? executionSettings = null);

    /// <summary>
    /// Whether this provider supports streaming responses
    /// </summary>
    bool SupportsStreaming { get; }

    /// <summary>
    /// Whether this provider supports embedding generation
    /// </summary>
    bool SupportsEmbeddings { get; }

    /// <summary>
    /// Default embedding model for this provider (e.g., "text-embedding-3-small")
    /// </summary>
    string DefaultEmbeddingModel { get; }

    /// <summary>
    /// Generate an embedding vector for a single text input
    /// </summary>
    Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(
        string text,
        string model,
        Dictionary<string, object>? executionSettings = null);

    /// <summary>
    /// Generate embedding vectors for multiple text inputs in a single call
    /// </summary>
    Task<List<LlmEmbeddingResponse>> GenerateEmbeddingsAsync(
        IList<string> texts,
        string model,
        Dictionary<string, object>? executionSettings = null);

}
