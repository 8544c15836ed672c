/*
 * Asks a provider that can describe a model for its capability evidence, rejects evidence that
 * does not name the exact provider, model and an http(s) endpoint with a 64-hex-digit digest
 * observed within a minute of now, and merges accepted evidence into a route. In Apply, a false
 * from either side wins for boolean capabilities, the context limit only goes down, and source
 * labels are appended without duplicates.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Services;

/// <summary>Fetches fresh exact-model declarations and applies them conservatively.</summary>
public static class LlmModelCapabilityEvidenceResolver
{
    /// <summary>Returns null for an opaque cloud route; adapters without evidence never imply support.</summary>
    public static async Task<LlmModelCapabilityEvidence?> ResolveAsync(
        ILlmProvider provider, string model, CancellationToken ct = default)
    {
        // Providers that cannot describe models yield null, leaving the route unchanged.
        if (provider is not ILlmModelCapabilityEvidenceProvider discovery) return null;
        var evidence = await discovery.GetModelCapabilityEvidenceAsync(model, ct).ConfigureAwait(false);
        if (evidence is null) return null;
        // The clock window is ±1 minute. The endpoint must be http or https without user info, and
        // the digest must be exactly 64 hex characters.
        if (evidence.Provider != provider.ProviderName || evidence.Model != model ||
            string.IsNullOrWhiteSpace(evidence.Transport) || string.IsNullOrWhiteSpace(evidence.Source) ||
            !Uri.TryCreate(evidence.Endpoint, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme is not ("http" or "https") || endpoint.UserInfo.Length != 0 ||
            evidence.ArtifactDigest.Length != 64 || evidence.ArtifactDigest.Any(c => !Uri.IsHexDigit(c)) ||
            evidence.ObservedAtUtc > DateTimeOffset.UtcNow.AddMinutes(1) ||
            evidence.ObservedAtUtc < DateTimeOffset.UtcNow.AddMinutes(-1))
            throw new InvalidOperationException("Fresh capability metadata does not bind the exact provider/model/artifact endpoint.");
        // The spread builds a new collection, so the returned record does not share the provider's
        // list.
        return evidence with { DeclaredCapabilities = [.. evidence.DeclaredCapabilities] };
    }

    /// <summary>Intersects boolean requirements and lowers context when the declared value is safer.</summary>
    public static void Apply(LlmModelSelection route, LlmModelCapabilityEvidence evidence)
    {
        route.SupportsToolUse = Merge(route.SupportsToolUse, evidence.SupportsToolUse);
        route.SupportsStructuredOutput = Merge(route.SupportsStructuredOutput, evidence.SupportsStructuredOutput);
        // Only a positive declaration counts. Example: a route at 128000 with 32000 declared
        // becomes 32000, and a route with no limit takes 32000.
        if (evidence.MaxContextTokens is > 0)
            route.MaxContextTokens = route.MaxContextTokens is > 0
                ? Math.Min(route.MaxContextTokens.Value, evidence.MaxContextTokens.Value)
                : evidence.MaxContextTokens;
        // Example: "catalog" with source "x" becomes "catalog;fresh-declaration:x", and a second
        // Apply with "x" leaves it unchanged.
        route.CapabilityEvidenceSource = route.CapabilityEvidenceSource is null
            ? evidence.Source
            : route.CapabilityEvidenceSource.Split(';').Any(s =>
                    s == evidence.Source || s == "fresh-declaration:" + evidence.Source)
                ? route.CapabilityEvidenceSource
                : route.CapabilityEvidenceSource + ";fresh-declaration:" + evidence.Source;
    }

    /// <summary>
    /// false beats everything, true beats null, and null stays null only when both sides are null.
    /// </summary>
    private static bool? Merge(bool? current, bool? declared)
    {
        if (current is false || declared is false) return false;
        return current is true || declared is true ? true : default(bool?);
    }
}

public sealed record LocalInferenceServerIdentity(
    int ProcessId,
    DateTimeOffset ProcessStartedAtUtc,
    string ExecutablePath,
    string ExecutableSha256,
    string ListenerAddress,
    int ListenerPort);
