namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Provider extension for adapters whose generated-image response exposes an
/// exact proprietary provider cost. This must stay distinct from token pricing;
/// universal providers may implement pricing without supporting this interface.
/// </summary>
public interface ILlmImageGenerationProvider
{
    Task<LlmImageProviderResponse?> GenerateImageAsync(
        LlmImageGenerationRequest request,
        string? model,
        Dictionary<string, object?>? executionSettings = null);
}
