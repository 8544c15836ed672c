/*
 * Answers a per-model, point-in-time readiness question for one provider.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Optional provider capability for proving runtime service readiness.
/// Adapter registration remains a separate catalogue concern; this contract
/// is implemented by providers that can affirmatively answer whether their
/// selected service is present and healthy enough to attempt a request now.
/// </summary>
public interface ILlmProviderRuntimeReadiness
{
    /// <summary>
    /// The result pairs a Ready flag with a Reason string; because the check takes a model,
    /// readiness can differ between models of the same provider.
    /// </summary>
    Task<(bool Ready, string Reason)> CheckRuntimeReadinessAsync(
        string model,
        CancellationToken cancellationToken = default);
}
