/*
 * Checks a route admission receipt and returns a validation value; with no model I/O or discovery
 * allowed, the answer has to come from state the implementation already holds.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Deterministically validates whether a live provider can deliver the exact
/// capabilities required by one bound route. Implementations must not perform
/// model I/O or external discovery on the hot path.
/// </summary>
public interface ILlmRouteAdmissionValidator
{
    Task<LlmRouteAdmissionValidation> ValidateAsync(
        LlmRouteAdmissionReceipt receipt,
        CancellationToken ct = default);
}
