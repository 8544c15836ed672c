/*
 * Returns no result, so a caller cannot tell from the call whether preloading worked.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Background, keep-alive-only runner creation. Implementations must never enter
/// the critical path of an inference request.
/// </summary>
public interface IOllamaModelWarmup
{
    Task PreloadModelAsync(string model, CancellationToken ct = default);
}
