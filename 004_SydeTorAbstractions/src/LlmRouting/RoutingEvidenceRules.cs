/*
 * Small rules the routing evidence relies on: how function types are compared, which capability
 * evidence may stand for a function, when a function proof is coherent and current, how provider
 * names map to the Ollama family and to local inference, and how diagnostic text is made safe to
 * store.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Security;

namespace SydeTor.Abstractions.LlmRouting;

public static class ModelScoutFunctionEvidence
{
    /// <summary>Trimmed and lower-cased; null becomes empty. " Code-Generation " gives "code-generation".</summary>
    public static string NormalizeFunctionType(string? functionType)
        => (functionType ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// True when the proof names this function, provider and model, was evaluated no later than
    /// <paramref name="now"/> and has not expired, carries SHA-256 identities, and has counts and
    /// rates in range.
    /// </summary>
    public static bool IsCoherent(
        ModelScoutFunctionEvidenceReceipt? proof,
        string functionType,
        string provider,
        string model,
        DateTime? now = null)
    {
        if (proof is null) return false;
        var at = now ?? DateTime.UtcNow;
        return string.Equals(NormalizeFunctionType(proof.FunctionType), NormalizeFunctionType(functionType), StringComparison.Ordinal)
            && string.Equals(proof.Provider?.Trim(), provider?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(proof.Model?.Trim(), model?.Trim(), StringComparison.OrdinalIgnoreCase)
            && proof.EvaluatedAtUtc <= at
            && proof.ExpiresAtUtc > at
            && IsSha256(proof.SuiteSha256)
            && IsSha256(proof.ProofIdentitySha256)
            && proof.CaseCount > 0
            && proof.CaseCount >= proof.ExpectedCaseCount
            && proof.CriticalFailures >= 0 && proof.ParseFailures >= 0
            && proof.ProviderFailures >= 0 && proof.FallbackCaseCount >= 0
            && proof.CriticalFailures + proof.ParseFailures <= proof.CaseCount
            && proof.PassRate is >= 0 and <= 1
            && proof.WeightedScore is >= 0 and <= 1;
    }

    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}

public static class ModelScoutCapabilityEvidence
{
    /// <summary>Only a measured function benchmark or an operator clearance speaks for a function.</summary>
    public static bool IsFunctionAuthoritative(ModelScoutCapabilityEvidenceKind kind)
        => kind is ModelScoutCapabilityEvidenceKind.MeasuredFunctionBenchmark or ModelScoutCapabilityEvidenceKind.OperatorClearance;
}

/// <summary>
/// Provider names of the Ollama family: "Ollama" is the daemon on this machine; "Ollama:host",
/// "Ollama@host" or "Ollama-name" name another node of the family on the local network.
/// </summary>
public static class OllamaProviderFamily
{
    public const string LocalDaemonName = "Ollama";

    public static bool IsOllamaFamily(string? provider)
    {
        var name = provider?.Trim() ?? "";
        return name.Equals(LocalDaemonName, StringComparison.OrdinalIgnoreCase)
            || (name.Length > LocalDaemonName.Length
                && name.StartsWith(LocalDaemonName, StringComparison.OrdinalIgnoreCase)
                && name[LocalDaemonName.Length] is ':' or '@' or '-');
    }

    public static bool IsLocalDaemon(string? provider)
        => string.Equals(provider?.Trim(), LocalDaemonName, StringComparison.OrdinalIgnoreCase);

    public static bool IsLanNode(string? provider) => IsOllamaFamily(provider) && !IsLocalDaemon(provider);

    /// <summary>Every family member shares the "Ollama" catalog; other names are returned as given.</summary>
    public static string CanonicalCatalogName(string provider)
        => IsOllamaFamily(provider) ? LocalDaemonName : provider;

    /// <summary>Compares model tags ignoring case, with a missing tag meaning ":latest".</summary>
    public static bool ModelTagEquals(string? left, string? right)
        => string.Equals(WithTag(left), WithTag(right), StringComparison.OrdinalIgnoreCase);

    private static string WithTag(string? model)
    {
        var value = model?.Trim() ?? "";
        return value.Length == 0 || value.Contains(':') ? value : value + ":latest";
    }
}

/// <summary>Which providers and endpoints count as inference on this machine.</summary>
public static class LlmProviderLocalityPolicy
{
    public static bool IsLocalProviderName(string? provider)
        => OllamaProviderFamily.IsOllamaFamily(provider)
            || (provider?.Trim().Replace(" ", "", StringComparison.Ordinal)).Equals("LMStudio", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for an absolute http(s) URL whose host is a loopback name or address.</summary>
    public static bool IsLocalEndpoint(string? endpoint)
        => Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.IsLoopback;

    /// <summary>A provider marked local must have a local provider name; a local provider name may not be saved as remote.</summary>
    public static bool TryValidateForSave(LlmProviderSettings settings, out string? error)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.ProviderName))
        {
            error = "A provider name is required.";
            return false;
        }

        if (settings.IsLocalProvider != IsLocalProviderName(settings.ProviderName))
        {
            error = settings.IsLocalProvider
                ? $"'{settings.ProviderName}' is not an on-device provider and cannot be saved as local."
                : $"'{settings.ProviderName}' runs on this device and must be saved as local.";
            return false;
        }

        error = null;
        return true;
    }
}

/// <summary>Makes diagnostic text safe to keep in routing audit rows.</summary>
public static class RoutingDiagnosticSanitizer
{
    public const string RedactionMarker = "[redacted]";
    public const int MaximumEvidenceJsonLength = 16_000;

    /// <summary>
    /// Null for null or blank input. Otherwise credentials are masked, control characters become
    /// spaces, runs of whitespace collapse to one space, and the result is trimmed and cut to
    /// <paramref name="maximumLength"/> characters. Plain one-line text within the limit comes back
    /// unchanged.
    /// </summary>
    public static string? Sanitize(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value) || maximumLength <= 0) return null;
        var scrubbed = CredentialPatterns.Scrub(value, RedactionMarker);
        var builder = new StringBuilder(scrubbed.Length);
        var pendingSpace = false;
        foreach (var c in scrubbed)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace) builder.Append(' ');
            pendingSpace = false;
            builder.Append(c);
        }

        var result = builder.ToString();
        if (result.Length > maximumLength) result = result[..maximumLength].TrimEnd();
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Compact JSON with credentials masked, or null when the input is blank, not JSON, or longer
    /// than <see cref="MaximumEvidenceJsonLength"/> after masking.
    /// </summary>
    public static string? SanitizeEvidenceJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var node = JsonNode.Parse(json);
            var compact = node?.ToJsonString() ?? "null";
            var scrubbed = CredentialPatterns.Scrub(compact, RedactionMarker);
            using var _ = JsonDocument.Parse(scrubbed);
            return scrubbed.Length <= MaximumEvidenceJsonLength ? scrubbed : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
