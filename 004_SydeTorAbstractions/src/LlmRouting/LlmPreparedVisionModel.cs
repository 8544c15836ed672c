using System.Text.Json.Serialization;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Exact local vision model identity prepared from a current local runtime's declared capabilities.
/// This value is deliberately not source reputation: it cannot authorize a model or trust an answer.
/// </summary>
/// <param name="Provider">The concrete adapter provider, never intent, prose, or a shell command fragment.</param>
/// <param name="RequestedModel">The administrator's exact requested model value, or <c>auto</c>.</param>
/// <param name="ResolvedModel">The exact model identifier that will receive the call.</param>
/// <param name="Source">A bounded diagnostic origin such as executable_override or documented_default.</param>
/// <param name="ObservedAtUtc">Coordinator-owned UTC observation time for CrawlResearchRun projection.</param>
/// <param name="ConfigurationSha256">Hash of admin-rooted selection configuration, set by composition.</param>
public sealed record LlmPreparedVisionModel(
    string Provider,
    string RequestedModel,
    string ResolvedModel,
    string Source,
    DateTime ObservedAtUtc,
    string? ConfigurationSha256 = null);

/// <summary>Fail-closed signal that routing found no configured or probe-recognised eligible provider.</summary>
public sealed class LlmNoUsableRouteException : InvalidOperationException
{
    /// <summary>Create an exception with an already-redacted, bounded diagnostic message.</summary>
    public LlmNoUsableRouteException(string message) : base(message) { }

    /// <summary>Create an exception with an already-redacted diagnostic message and preserved cause.</summary>
    public LlmNoUsableRouteException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>True when this exception or any causal descendant represents a fail-closed routing dead end.</summary>
    public static bool IsIn(Exception exception)
    {
        Exception? current = exception;
        for (int depth = 0; current is not null && depth < 16; current = current.InnerException, depth++)
        {
            if (current is LlmNoUsableRouteException) return true;
            if (current is ILlmNoUsableRouteSignal { NoUsableRoute: true }) return true;
            if (current is AggregateException chain) return chain.InnerExceptions.Any(IsIn);
        }

        return false;
    }
}

/// <summary>Fail-closed signal for one selector attempt whose shared local model process never became eligible.</summary>
public sealed class LocalLlmRuntimeBusyException : TimeoutException
{
    /// <summary>Create an exception with an already-redacted, bounded diagnostic message.</summary>
    public LocalLlmRuntimeBusyException(string message) : base(message) { }
}

/// <summary>Typed progress-progression policy for model scouting. The invariant MUST be 3 minutes.</summary>
public static class ModelScoutProgressPolicy
{
    /// <summary>Exact stall tolerance between typed probe-progress facts. Time alone never aborts.</summary>
    public static readonly TimeSpan InactivityTolerance = TimeSpan.FromMinutes(3);
}

/// <summary>A terminal image-generation request. Provider credentials and raw output are deliberately excluded.</summary>
public sealed record LlmImageGenerationRequest(string Prompt)
{
    /// <summary>Portable aspect ratio; every supported adapter can request one of these values.</summary>
    public string AspectRatio { get; init; } = "16:9";

    /// <summary>Destination byte ceiling. Exceeding it is a structural failure, not a truncation.</summary>
    public int MaximumImageBytes { get; init; } = 12 * 1024 * 1024;

    /// <summary>Reject requests that cannot have one truthful provider interpretation.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Prompt) || Prompt.Length > 32_000)
            throw new ArgumentException("An image prompt of 1–32000 characters is required.");
        if (AspectRatio is not ("1:1" or "4:3" or "3:4" or "3:2" or "2:3" or "16:9" or "9:16"))
            throw new ArgumentException("The image aspect ratio is unsupported.");
        if (MaximumImageBytes is < 1 or > 12 * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(MaximumImageBytes));
    }
}

/// <summary>A complete decoded image. Bytes are intentionally ignored by JSON observability.</summary>
public sealed record LlmGeneratedImage(byte[] Bytes, string MimeType, int Width, int Height, string Sha256)
{
    /// <summary>Raw image content; never emit into JSON tape rows, exceptions, or tool arguments.</summary>
    [JsonIgnore]
    public byte[] Bytes { get; init; } = Bytes;
}

/// <summary>A terminal generated-image result with bill-of-materials metadata and no executable authority.</summary>
public sealed record LlmImageGenerationResult(
    string Provider,
    string Model,
    LlmGeneratedImage Image,
    decimal? ProviderReportedCostUsd,
    int InputTokens,
    int OutputTokens,
    bool UsageMeasurementComplete);

/// <summary>Adapter-private success shape. It deliberately contains no provider credentials or error surface.</summary>
public sealed record LlmImageProviderResponse(LlmGeneratedImage Image, LlmResponse Usage);
