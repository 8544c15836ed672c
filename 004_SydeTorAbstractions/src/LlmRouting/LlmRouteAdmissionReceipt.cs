/*
 * Carries the outcome of admitting a configured route: the function, provider and model, the
 * source of the decision, optional hashes, and when it was evaluated and when it expires.
 */
using System;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Admission result for a configured route.
/// </summary>
public sealed record LlmRouteAdmissionReceipt(
    string FunctionType,
    string Provider,
    string Model,
    string Source,
    string? PromptSha256,
    string? SuiteSha256,
    string? ProofIdentitySha256,
    DateTime EvaluatedAtUtc,
    DateTime? ExpiresAtUtc)
{
    public LlmRouteAdmissionMode AdmissionMode { get; init; }

    public LlmRouteAdmissionPolicyLane PolicyLane { get; init; }

    public Guid? MeteredReservationId { get; init; }
}
