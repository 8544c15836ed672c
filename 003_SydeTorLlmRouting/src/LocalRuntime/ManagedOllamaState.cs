namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Normalized status for a product-managed Ollama model pull.</summary>
public enum ManagedOllamaState
{
    /// <summary>
    /// Pulling is zero, so it is this enum's default value.
    /// </summary>
    Pulling,
    Downloaded,
    Active
}
