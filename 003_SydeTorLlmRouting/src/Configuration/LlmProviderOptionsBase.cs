namespace SydeTor.LlmRouting.Configuration;

/// <summary>
/// Settings every hosted provider shares. Only the name of the key's environment variable is kept
/// here, never the key itself.
/// </summary>
public abstract class LlmProviderOptionsBase
{
    public string? ApiKeyEnvironmentVariable { get; set; }
    /// <summary>The API base URL; null or blank keeps the provider's own.</summary>
    public string? Endpoint { get; set; }
    /// <summary>The model used when a call names none; null keeps the provider's own.</summary>
    public string? DefaultModel { get; set; }
    /// <summary>Lower values are tried first.</summary>
    public int Priority { get; set; }
}
