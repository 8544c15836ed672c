/*
 * The resource preflight the native Ollama driver runs before it sends a request to a server on
 * this machine. It observes a snapshot (the requested model's size from /api/tags, the models
 * already loaded and their VRAM from /api/ps, the server settings Ollama reads from its
 * environment, and this machine's memory) and hands it to OllamaRuntimePreflightPolicy. A
 * snapshot is kept per endpoint and model for a short while; InvalidateCache drops them all.
 * A GPU's VRAM is not observed here, so the policy's RAM tiers apply.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.LocalRuntime;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// AssessBeforeInferenceAsync returns a stored assessment for the same endpoint and model while it
/// is under thirty seconds old, and otherwise calls ObserveAsync and stores the policy's verdict on
/// the fresh snapshot. ObserveAsync reads /api/tags and then /api/ps through one client. Models and
/// Name walk each reply's models array and compare names through ModelKey. It then adds environment
/// settings and process memory. GetJsonAsync turns an unreachable runtime, a failed status or a
/// non-JSON body into null, so the snapshot carries unknowns instead of the call failing; only a
/// cancellation of ct is rethrown.
/// </summary>
public sealed class OllamaRuntimePreflight(IHttpClientFactory httpClientFactory) : IOllamaRuntimePreflight
{
    private const string VerifiedLocalClient = "SydeTor.VerifiedLocalInference";
    private static readonly TimeSpan SnapshotLifetime = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(3);
    private const double BytesPerGb = 1073741824.0;

    /// <summary>
    /// Keys compare case-insensitively. Entries are only overwritten or cleared, never removed for
    /// age. Two concurrent misses for one key each observe, and the later write stays.
    /// </summary>
    private readonly ConcurrentDictionary<string, OllamaRuntimePreflightAssessment> _assessments = new(StringComparer.OrdinalIgnoreCase);

    public async Task<OllamaRuntimePreflightAssessment> AssessBeforeInferenceAsync(string endpoint, string model, CancellationToken ct = default)
    {
        var key = $"{endpoint.TrimEnd('/')}|{ManagedOllamaArtifact.ModelKey(model)}";
        // An entry observed 29 seconds ago is returned as is; at 30 seconds or more the runtime is
        // read again.
        if (_assessments.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.ObservedAtUtc < SnapshotLifetime)
            return cached;
        var assessment = OllamaRuntimePreflightPolicy.Evaluate(await ObserveAsync(endpoint.TrimEnd('/'), model, ct).ConfigureAwait(false));
        _assessments[key] = assessment;
        return assessment;
    }

    public void InvalidateCache() => _assessments.Clear();

    private async Task<OllamaRuntimePreflightSnapshot> ObserveAsync(string endpoint, string model, CancellationToken ct)
    {
        var wanted = ManagedOllamaArtifact.ModelKey(model);
        using var http = httpClientFactory.CreateClient(VerifiedLocalClient);
        // Each of the two reads gets three seconds. A timeout surfaces as a cancellation with ct
        // still uncancelled, which GetJsonAsync turns into null.
        http.Timeout = ReadTimeout;

        // Stays null when /api/tags failed, does not list the model, or lists it without a
        // positive size; if two entries match, the later one wins.
        long? requestedBytes = null;
        using (var tags = await GetJsonAsync(http, endpoint + "/api/tags", ct).ConfigureAwait(false))
            foreach (var entry in Models(tags))
                if (Name(entry) == wanted && entry.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes) && bytes > 0)
                    requestedBytes = bytes;

        var alreadyLoaded = false;
        // Sums size_vram over every other loaded model and leaves out the requested model's own
        // footprint. With the model and one other 2 GB model loaded, alreadyLoaded is true and
        // otherVram is 2 GB.
        long otherVram = 0;
        using (var running = await GetJsonAsync(http, endpoint + "/api/ps", ct).ConfigureAwait(false))
            foreach (var entry in Models(running))
            {
                if (Name(entry) == wanted) alreadyLoaded = true;
                else if (entry.TryGetProperty("size_vram", out var vram) && vram.TryGetInt64(out var vramBytes)) otherVram += vramBytes;
            }

        // Memory is the GC's view for this process: available is the total minus the load at the
        // last collection, floored at zero, and both are rounded to whole gigabytes, so 32 GB
        // total and 12 GB load give 20. An unset flash-attention variable gives null, "1" or
        // "true" gives true, and any other value gives false; the KV cache type defaults to f16.
        var memory = GC.GetGCMemoryInfo();
        return new OllamaRuntimePreflightSnapshot(
            model,
            requestedBytes,
            alreadyLoaded,
            otherVram,
            EnvInt(OllamaServingTuningPlan.EnvContextLength),
            Environment.GetEnvironmentVariable(OllamaServingTuningPlan.EnvFlashAttention) is { Length: > 0 } flash
                ? flash is "1" || flash.Equals("true", StringComparison.OrdinalIgnoreCase)
                : null,
            Environment.GetEnvironmentVariable(OllamaServingTuningPlan.EnvKvCacheType) is { Length: > 0 } kv ? kv : "f16",
            EnvInt(OllamaServingTuningPlan.EnvNumParallel),
            EnvInt(OllamaServingTuningPlan.EnvMaxLoadedModels),
            GpuVramGb: 0,
            TotalRamGb: (int)Math.Round(memory.TotalAvailableMemoryBytes / BytesPerGb),
            AvailableRamGb: (int)Math.Round(Math.Max(0, memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / BytesPerGb),
            IsAppleSilicon: OperatingSystem.IsMacOS() && RuntimeInformation.OSArchitecture == Architecture.Arm64,
            ObservedAtUtc: DateTime.UtcNow);
    }

    /// <summary>The parsed reply, or null when the runtime did not answer it with JSON.</summary>
    private static async Task<JsonDocument?> GetJsonAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
            // A failed status returns null without reading the body; a parsed document is owned
            // and disposed by the caller.
            return response.IsSuccessStatusCode
                ? JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Enumeration is lazy over the document, so callers iterate inside the using that keeps it
    /// alive. A null document, a non-object root or an absent or non-array models field yields
    /// nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Models(JsonDocument? document)
        => document?.RootElement is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array
            ? models.EnumerateArray()
            : [];

    /// <summary>
    /// Takes "name" when the property exists, else "model", and normalizes through ModelKey so it
    /// compares with the wanted key.
    /// </summary>
    private static string? Name(JsonElement entry)
        => (entry.TryGetProperty("name", out var name) ? name.GetString() : entry.TryGetProperty("model", out var model) ? model.GetString() : null) is { } value
            ? ManagedOllamaArtifact.ModelKey(value)
            : null;

    /// <summary>
    /// Unset, non-numeric, zero or negative values give null; "4" gives 4, and " 8 " gives 8
    /// because NumberStyles.Integer allows surrounding whitespace.
    /// </summary>
    private static int? EnvInt(string name)
        => int.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
}
