namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Planning/reporting-only image price source. Hosted Growth budget admission
/// deliberately does not consume this interface, and providers without exact
/// per-call costs should not implement it.
/// </summary>
public interface ILlmImagePricingProvider
{
    Task<LlmImagePriceQuote> GetImagePriceQuoteAsync(string? model, CancellationToken cancellationToken = default);
}
