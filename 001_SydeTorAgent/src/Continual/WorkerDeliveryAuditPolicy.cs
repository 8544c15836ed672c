using SydeTor.Abstractions;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Global bounds for the evidence sent to the worker that checks a
/// Delivery claim. Replaying several oversized receipts must not be able
/// to grow that prompt without limit.
/// </summary>
public sealed record WorkerDeliveryAuditPolicy(int MaximumEvidenceCharacters = 256_000)
{
    public int MaximumAuthorityCharacters { get; init; } = 64_000;

    public int MaximumOutputCharacters { get; init; } = 32_000;
}
