/*
 * Tells an Ollama model that runs on this machine from one Ollama only proxies to its cloud. A
 * cloud model carries a "cloud" tag ("name:cloud" or "name:size-cloud"), or /api/show reports a
 * remote host for it. Only a model with show evidence and neither sign counts as on-device.
 */
using System.Text.Json;

namespace SydeTor.LlmRouting;

public static class OllamaModelLocalityPolicy
{
    public static bool IsCloudBacked(string model, string? remoteHost = null)
    {
        if (!string.IsNullOrWhiteSpace(remoteHost)) return true;
        var name = (model ?? string.Empty).Trim();
        var colon = name.LastIndexOf(':');
        var tag = colon >= 0 ? name[(colon + 1)..] : string.Empty;
        return tag.Equals("cloud", StringComparison.OrdinalIgnoreCase)
               || tag.EndsWith("-cloud", StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="hasCapabilityEvidence">/api/show returned capabilities or model_info for the model.</param>
    public static bool HasAuthoritativeOnDeviceEvidence(string model, bool hasCapabilityEvidence, string? remoteHost)
        => hasCapabilityEvidence && !IsCloudBacked(model, remoteHost);

    /// <summary>
    /// True when /api/show's model_info describes local weights: an architecture and a positive
    /// parameter count. A cloud proxy model reports neither.
    /// </summary>
    public static bool HasInstalledWeights(JsonElement modelInfo)
        => modelInfo.ValueKind == JsonValueKind.Object
           && modelInfo.TryGetProperty("general.architecture", out var architecture)
           && architecture.ValueKind == JsonValueKind.String
           && modelInfo.TryGetProperty("general.parameter_count", out var parameters)
           && parameters.ValueKind == JsonValueKind.Number
           && parameters.TryGetInt64(out var count) && count > 0;
}
