namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// The exact local model artifact selected by a verified tool-capable inference
/// server. Callers use it to keep ancillary generation from drifting to another
/// provider or a model that cannot emit executable tool calls.
/// </summary>
public sealed record LocalInferenceRoute(
    string Provider,
    string Model,
    string Endpoint,
    string ArtifactDigest)
{
    /// <summary>
    /// Provider ignores case; model must equal, case-sensitively, the Model part
    /// ModelReasoningSelection.Split returns. A blank digest or non-local endpoint never matches.
    /// </summary>
    public bool Matches(string provider, string model)
        => string.Equals(Provider, provider, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Model, ModelReasoningSelection.Split(model ?? "").Model, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(ArtifactDigest)
            && LlmProviderLocalityPolicy.IsLocalEndpoint(Endpoint);
}
