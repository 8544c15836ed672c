/*
 * Context-window sizing for Ollama. TryReadOverflow recognises a reply saying the request did not
 * fit the loaded window, with the prompt token count and the window when the runtime reports
 * them. RequiredTokens adds the prompt (reported or estimated, images included) and the reply
 * budget. ReadProfile reads the model's GGUF shape from /api/show's model_info; MaximumWindow is
 * the largest window whose KV cache fits this machine's memory beside the installed weights,
 * capped at the trained length; Plan grants one larger window or says why none fits.
 * OllamaRuntimeContextWindow reads the window a loaded model runs with from /api/ps.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SydeTor.LlmRouting.Providers;

/// <summary>A granted window, or the reason no window can hold the request.</summary>
public sealed record OllamaContextWindowPlan(int? WindowTokens, string? Reason);

/// <summary>The model's trained context length and the shape of its KV cache.</summary>
public sealed record OllamaModelContextProfile(int TrainedContextTokens, int Layers, int KeyValueHeads, int KeyLength, int ValueLength)
{
    /// <summary>Bytes one token takes in an f16 KV cache: a key and a value per layer and head.</summary>
    public long KvBytesPerToken => (long)Layers * KeyValueHeads * (KeyLength + ValueLength) * 2;
}

public static partial class OllamaContextWindowSizing
{
    /// <summary>Windows are granted in whole blocks of this many tokens.</summary>
    private const int WindowGranularity = 1024;

    /// <summary>Tokens an image takes in the prompt when the runtime did not count it.</summary>
    private const int TokensPerImage = 768;

    /// <summary>Reply budget when the request sets no num_predict.</summary>
    private const int DefaultReplyTokens = 2048;

    /// <summary>Share of physical memory the runtime may fill, as the resource preflight counts it.</summary>
    private const double UsableMemoryShare = 0.85;

    /// <summary>An estimated prompt count gets this much headroom before a window is sized for it.</summary>
    private const double EstimateHeadroom = 1.25;

    /// <summary>
    /// True when the reply says the request exceeds the context window. The prompt token count
    /// and the window are read when the body carries them (llama.cpp's n_prompt_tokens and n_ctx,
    /// or "N tokens ... context of M").
    /// </summary>
    public static bool TryReadOverflow(HttpStatusCode status, string body, out int? promptTokens, out int? reportedWindow)
    {
        promptTokens = null;
        reportedWindow = null;
        if ((int)status < 400 || string.IsNullOrWhiteSpace(body)) return false;
        if (!OverflowText().IsMatch(body)) return false;

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var detail = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object ? error : root;
            if (detail.ValueKind == JsonValueKind.Object)
            {
                promptTokens = ReadInt(detail, "n_prompt_tokens");
                reportedWindow = ReadInt(detail, "n_ctx");
            }
        }
        catch (JsonException)
        {
        }

        if (promptTokens is null && PromptCount().Match(body) is { Success: true } prompt)
            promptTokens = int.Parse(prompt.Groups[1].Value, CultureInfo.InvariantCulture);
        if (reportedWindow is null && WindowCount().Match(body) is { Success: true } window)
            reportedWindow = int.Parse(window.Groups[1].Value, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Prompt tokens (reported, else estimated with images) plus the reply budget.</summary>
    public static int RequiredTokens(int? promptTokens, string prompt, int imageCount, int? predictTokens)
    {
        var input = promptTokens ?? (string.IsNullOrEmpty(prompt) ? 0 : (prompt.Length + 3) / 4) + Math.Max(0, imageCount) * TokensPerImage;
        var reply = predictTokens is > 0 ? predictTokens.Value : DefaultReplyTokens;
        return input + reply;
    }

    /// <summary>Null unless model_info names the trained length, the layer count and the attention shape.</summary>
    public static OllamaModelContextProfile? ReadProfile(JsonElement? modelInfo)
    {
        if (modelInfo is not { ValueKind: JsonValueKind.Object } info
            || !info.TryGetProperty("general.architecture", out var architectureValue)
            || architectureValue.GetString() is not { Length: > 0 } architecture)
            return null;
        int? Read(string key) => ReadInt(info, $"{architecture}.{key}");
        if (Read("context_length") is not { } trained || Read("block_count") is not { } layers) return null;
        var heads = Read("attention.head_count");
        var kvHeads = Read("attention.head_count_kv") ?? heads;
        var headLength = heads is > 0 && Read("embedding_length") is { } embedding ? embedding / heads.Value : (int?)null;
        var keyLength = Read("attention.key_length") ?? headLength;
        var valueLength = Read("attention.value_length") ?? keyLength;
        return kvHeads is > 0 && keyLength is > 0 && valueLength is > 0 && trained > 0 && layers > 0
            ? new OllamaModelContextProfile(trained, layers, kvHeads.Value, keyLength.Value, valueLength.Value)
            : null;
    }

    /// <summary>
    /// The largest window, in whole blocks, whose KV cache fits the usable memory left beside the
    /// installed weights, capped at the trained length; null when not even one block fits.
    /// An unknown size (0) leaves the whole usable memory to the cache.
    /// </summary>
    public static int? MaximumWindow(OllamaModelContextProfile profile, long installedBytes)
        => MaximumWindow(profile, installedBytes, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);

    internal static int? MaximumWindow(OllamaModelContextProfile profile, long installedBytes, long physicalMemoryBytes)
    {
        var free = (long)(physicalMemoryBytes * UsableMemoryShare) - Math.Max(0, installedBytes);
        if (free <= 0 || profile.KvBytesPerToken <= 0) return null;
        var fits = Math.Min(free / profile.KvBytesPerToken, profile.TrainedContextTokens);
        var window = (int)(fits / WindowGranularity * WindowGranularity);
        return window >= WindowGranularity ? window : null;
    }

    /// <summary>
    /// One larger window for a request that overflowed: the need (with headroom when the prompt
    /// count was estimated, and at least twice the window it overflowed), rounded up to whole
    /// blocks and kept within what this machine can hold.
    /// </summary>
    public static OllamaContextWindowPlan Plan(int requiredTokens, int? currentWindow, OllamaModelContextProfile? profile, long artifactBytes, bool tokensEstimated)
        => PlanWithin(requiredTokens, currentWindow, profile, profile is null ? null : MaximumWindow(profile, artifactBytes), tokensEstimated);

    internal static OllamaContextWindowPlan PlanWithin(int requiredTokens, int? currentWindow, OllamaModelContextProfile? profile, int? maximumWindow, bool tokensEstimated)
    {
        if (profile is null)
            return new OllamaContextWindowPlan(null, "the runtime did not describe the model's context limits");
        if (maximumWindow is not { } maximum)
            return new OllamaContextWindowPlan(null, "this device has no memory left for a larger window beside the model");
        var need = tokensEstimated ? (int)Math.Ceiling(requiredTokens * EstimateHeadroom) : requiredTokens;
        if (requiredTokens > maximum)
            return new OllamaContextWindowPlan(null, $"it needs about {requiredTokens:N0} tokens and this device can hold at most {maximum:N0}");
        var wanted = Math.Max(need, currentWindow is { } current ? current * 2 : 0);
        var window = Math.Min(maximum, (wanted + WindowGranularity - 1) / WindowGranularity * WindowGranularity);
        if (currentWindow is { } loaded && window <= loaded)
            return new OllamaContextWindowPlan(null, $"the loaded window of {loaded:N0} tokens is already the largest this device can hold");
        return new OllamaContextWindowPlan(window, null);
    }

    /// <summary>
    /// A runtime that reports its version is a native Ollama, which loads the window a request
    /// asks for and refuses a request that does not fit rather than cutting it.
    /// </summary>
    public static bool RuntimeServesWhole(string? version)
        => !string.IsNullOrWhiteSpace(version)
           && Version.TryParse(VersionCore().Match(version).Value, out _);

    private static int? ReadInt(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    [GeneratedRegex(@"context (length|size|window)|n_ctx|exceed.*context|too long", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OverflowText();

    [GeneratedRegex(@"(\d+) (?:prompt )?tokens", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PromptCount();

    [GeneratedRegex(@"context (?:length|size|window)(?: of| is)? (\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex WindowCount();

    [GeneratedRegex(@"^\d+(\.\d+){1,3}")]
    private static partial Regex VersionCore();
}

/// <summary>Reads the window a model is loaded with from the runtime's list of running models.</summary>
public static class OllamaRuntimeContextWindow
{
    /// <summary>The loaded model's context_length from /api/ps, or null when it is not loaded or not reported.</summary>
    public static async Task<int?> ReadLoadedAsync(HttpClient http, Uri baseUri, string model, ILogger logger, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(new Uri(baseUri, "api/ps"), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (!document.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array) return null;
            var wanted = LocalRuntime.ManagedOllamaArtifact.ModelKey(model);
            foreach (var loaded in models.EnumerateArray())
            {
                var name = loaded.TryGetProperty("name", out var n) ? n.GetString() : loaded.TryGetProperty("model", out var m) ? m.GetString() : null;
                if (name is null || LocalRuntime.ManagedOllamaArtifact.ModelKey(name) != wanted) continue;
                return loaded.TryGetProperty("context_length", out var length) && length.TryGetInt32(out var tokens) && tokens > 0 ? tokens : null;
            }

            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException or InvalidOperationException)
        {
            logger.LogDebug(ex, "Ollama did not report the loaded window of {Model}", model);
            return null;
        }
    }
}
