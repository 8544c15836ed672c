/*
 * Declares the contract for checking a local Ollama runtime before inference, along with the
 * records it returns. A caller passes an endpoint and model to AssessBeforeInferenceAsync. It
 * reads the result to decide whether to block the request and how to size the first num_ctx and
 * the headers timeout. InvalidateCache makes the next assessment read runtime values again instead
 * of reusing cached ones. For a model that is absent locally, DecideMissingModelAutoPullAsync
 * returns a typed decision. Its default body always yields PullRequested and pulls nothing, so
 * implementations that do not override it leave the pull to the caller.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Pre-flight assessment of the local Ollama runtime BEFORE issuing an
/// inference request. The result is used to size the first <c>num_ctx</c>
/// request and to size the request <c>HeadersTimeout</c>.
/// </summary>
public interface IOllamaRuntimePreflight
{
    /// <summary>
    /// Assesses the runtime at <paramref name="endpoint"/> for
    /// <paramref name="model"/>. Returns an assessment that callers use to
    /// compute the safe initial <c>num_ctx</c> and per-request
    /// <c>HeadersTimeout</c>.
    /// </summary>
    Task<OllamaRuntimePreflightAssessment> AssessBeforeInferenceAsync(
        string endpoint,
        string model,
        CancellationToken ct = default);

    /// <summary>
    /// Drops the in-memory pre-flight cache so the next assessment sees fresh
    /// runtime values.
    /// </summary>
    void InvalidateCache();

    /// <summary>
    /// Surfaces a typed decision for a model that is missing from the local
    /// runtime, so callers that would otherwise pull the model directly can
    /// have the decision intercepted by audit and approval gates.
    ///
    /// <para><b>Default behavior is <c>PullRequested</c> for back-compat:</b>
    /// implementations that do not override this method return
    /// <c>PullRequested</c> to their caller. The default implementation does
    /// NOT itself shell out to <c>ollama pull</c> — the caller still owns that
    /// side-effect; this method only exposes the decision.</para>
    /// </summary>
    Task<OllamaMissingModelDecision> DecideMissingModelAutoPullAsync(
        string endpoint,
        string missingModel,
        CancellationToken ct = default)
        => Task.FromResult(OllamaMissingModelDecision.PullRequested);
}

/// <summary>
/// Immutable record returned by <see cref="IOllamaRuntimePreflight"/>.
/// </summary>
public sealed record OllamaRuntimePreflightAssessment(
    bool IsBlocked,
    string? BlockReason,
    int? SafeInitialContextWindowTokens,
    int? RecommendedHeadersTimeoutSeconds,
    IReadOnlyList<string> Warnings,
    DateTime ObservedAtUtc)
{
    /// <summary>
    /// Healthy means not blocked, with no reason, no context-window or timeout recommendation, and
    /// no warnings. Its ObservedAtUtc is DateTime.MinValue, so it carries no real observation time.
    /// The same instance is returned on every access.
    /// </summary>
    public static OllamaRuntimePreflightAssessment Healthy { get; } =
        new(false, null, null, null, Array.Empty<string>(), DateTime.MinValue);
}

/// <summary>
/// Typed decision answering "what should the router do when a model the
/// caller asked for is missing from the local Ollama runtime?".
///
/// <para><c>PullRequested</c> reflects the legacy default: the caller proceeds
/// with its existing pull behaviour.</para>
/// </summary>
public sealed record OllamaMissingModelDecision(
    OllamaMissingModelAction Action,
    string? Reason = null)
{
    /// <summary>Legacy back-compat outcome — caller proceeds with its existing pull behaviour.</summary>
    public static OllamaMissingModelDecision PullRequested { get; } =
        new(OllamaMissingModelAction.PullRequestedModel);
}
