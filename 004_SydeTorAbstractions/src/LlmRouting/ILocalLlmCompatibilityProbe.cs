/*
 * Runs one JSON-contract probe per request against a local model and returns the outcome as a
 * LocalLlmCompatibilityProbeResult.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Language-neutral receipt probe for a local model's JSON tool protocol.
/// Cloud and direct-routed models are deliberately out of band.
/// </summary>
public interface ILocalLlmCompatibilityProbe
{
    Task<LocalLlmCompatibilityProbeResult> ProbeJsonContractAsync(
        LocalLlmCompatibilityProbeRequest request,
        CancellationToken ct = default);
}
