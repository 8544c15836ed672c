namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Friendly-model metadata tied to one exact artifact/runtime/transport
/// endpoint. Unknown fields are intentionally represented as nulls instead of
/// guesses; policy code must treat unknown as unsatisfied.
/// </summary>
public sealed record LlmModelCapabilityEvidence(
    string? Provider,
    string Model,
    string Transport,
    string Endpoint,
    string? ArtifactDigest,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<string>? DeclaredCapabilities,
    bool? SupportsToolUse,
    bool? SupportsVision,
    bool? SupportsStructuredOutput,
    int? MaxContextTokens,
    string Source);

/// <summary>
/// Runtime/model catalog used by capability-aware routing. It is deliberately
/// separate from prefix-content attestation: provenance says the model came
/// from a trusted artifact, while evidence says what that artifact can do.
/// </summary>
public interface ILlmModelCapabilityEvidenceProvider
{
    /// <summary>
    /// Returns null when no evidence exists for the model; callers must treat that as unsatisfied,
    /// never as a default capability.
    /// </summary>
    Task<LlmModelCapabilityEvidence?> GetModelCapabilityEvidenceAsync(
        string model,
        CancellationToken ct = default);

    /// <summary>
    /// When this route can satisfy tool, latency, cost, recall, or context
    /// requirements only through externally signed capability evidence, missing
    /// evidence is a safe no-route condition. A route with native direct fields
    /// and a completely weighted slim profile should not rely on this flag.
    /// </summary>
    bool RequiresModelCapabilityEvidence => false;
}
