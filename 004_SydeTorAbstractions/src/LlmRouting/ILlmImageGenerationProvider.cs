/*
 * Declares two independent capabilities a provider may implement: one generates an image for a
 * request and model, the other quotes that model's image price, so callers test for each one
 * separately.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Provider capability for native image generation. This is intentionally
/// separate from ILlmProvider chat/vision generation.
/// </summary>
public interface ILlmImageGenerationProvider
{
    Task<LlmImageProviderResponse> GenerateImageAsync(
        LlmImageGenerationRequest request,
        string model,
        Dictionary<string, object>? executionSettings = null);
}

/// <summary>
/// Optional metadata capability for native image-generation providers.
/// Keeping this separate prevents fake zero prices for providers that cannot
/// supply pricing coverage.
/// </summary>
public interface ILlmImagePricingProvider
{
    /// <summary>
    /// Takes only the model, so a quote does not depend on any particular generation request.
    /// </summary>
    Task<LlmImagePriceQuote> GetImagePriceQuoteAsync(
        string model,
        CancellationToken cancellationToken = default);
}
