/*
 * Each getter looks up one fixed __sydetor_ key in the wire dictionary. A null dictionary, a
 * missing key or a value of the wrong type returns a neutral default (null, None or Unspecified)
 * instead of throwing, so callers never need to check for the key first.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Reads the reserved request-control entries LlmProviderWireControls writes into a wire dictionary.</summary>
internal static class LlmReservedExecutionSettings
{
    public static LlmPhysicalRequestBudget? GetPhysicalRequestBudget(IReadOnlyDictionary<string, object>? wire)
        => wire is not null && wire.TryGetValue("__sydetor_physical_request_budget", out var value)
            ? value as LlmPhysicalRequestBudget
            : null;

    /// <summary>
    /// Any value under this key that is not a CancellationToken yields CancellationToken.None, so
    /// the request simply cannot be cancelled through this route.
    /// </summary>
    public static CancellationToken GetRequestCancellationToken(IReadOnlyDictionary<string, object>? wire)
        => wire is not null && wire.TryGetValue("__sydetor_request_cancellation_token", out var value) && value is CancellationToken token
            ? token
            : CancellationToken.None;

    public static LlmPrivacyClass GetRequestPrivacyClass(IReadOnlyDictionary<string, object>? wire)
        => wire is not null && wire.TryGetValue("__sydetor_request_privacy_class", out var value) && value is LlmPrivacyClass privacy
            ? privacy
            : LlmPrivacyClass.Unspecified;

    public static LlmInteractivity GetRequestInteractivity(IReadOnlyDictionary<string, object>? wire)
        => wire is not null && wire.TryGetValue("__sydetor_request_interactivity", out var value) && value is LlmInteractivity interactivity
            ? interactivity
            : LlmInteractivity.Unspecified;

    /// <summary>
    /// An empty string counts as absent, so callers see either null or a non-empty digest.
    /// </summary>
    public static string? GetExpectedModelArtifactDigest(IReadOnlyDictionary<string, object>? wire)
        => wire is not null && wire.TryGetValue("__sydetor_expected_model_artifact_digest", out var value) && value is string { Length: > 0 } digest
            ? digest
            : null;
}
