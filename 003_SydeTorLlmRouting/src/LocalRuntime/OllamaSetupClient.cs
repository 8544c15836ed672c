/*
 * Prepares and checks a local Ollama server over HTTP for the assistant. Every public entry point
 * first normalises the server address and model name through ValidateEndpoint and NormalizeModel.
 * Each one then uses a fresh named HttpClient from Client(), which does not follow redirects or
 * use a proxy. InventoryAsync is the shared source of truth for model digests and on-device
 * status. The tool test, the image test and the download each check it afterwards, and the two
 * tests also check it beforehand, so a model that changed, vanished or moved off-device is never
 * reported as verified.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Services;

namespace SydeTor.LlmRouting.LocalRuntime;

public sealed partial class OllamaSetupClient(IHttpClientFactory http)
{
    public const string DefaultEndpoint = "http://127.0.0.1:11434";
    private IHttpClientFactory factory = http;
    /// <summary>
    /// Registers the named client that Client() requests. Redirects and proxies are off, so every
    /// request reaches only the address that ValidateEndpoint accepted.
    /// </summary>
    public static void ConfigureHttpClient(IServiceCollection services) => services.AddHttpClient("SydeTor.VerifiedLocalInference").ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false });
    public static string ValidateEndpoint(string endpoint) { if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)) throw new InvalidOperationException("Use an HTTPS Ollama address, or HTTP on localhost, without credentials in the URL."); return endpoint.TrimEnd('/'); }
    /// <summary>
    /// The name must start with a letter or digit and have at most 511 more allowed characters, so
    /// it is at most 512 characters long.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._/:\\-]{0,511}$", RegexOptions.CultureInvariant)]
    private static partial Regex ModelName();
    /// <summary>
    /// Strips one pasted "ollama pull " or "ollama run " prefix, so " ollama run llama3:8b "
    /// becomes "llama3:8b". The result must then match ModelName. Any ".." or "://" is rejected
    /// even when the pattern allows the characters.
    /// </summary>
    public static string NormalizeModel(string model) { model = model.Trim(); foreach (var prefix in new[] { "ollama pull ", "ollama run " }) if (model.StartsWith(prefix, StringComparison.Ordinal)) model = model[prefix.Length..].Trim(); if (!ModelName().IsMatch(model) || model.Contains("..", StringComparison.Ordinal) || model.Contains("://", StringComparison.Ordinal)) throw new InvalidOperationException("Enter an Ollama model ID, hf.co/owner/repository:quantization, or a single ollama pull/run command."); return model; }
    /// <summary>
    /// One 12-second budget, linked to the caller's token, covers the version call, the tags call
    /// and every per-model /api/show call. The semaphore allows at most four show calls at once,
    /// and Task.WhenAll keeps the results in tags order. If a show call fails with
    /// HttpRequestException, that model keeps the capabilities from tags and stays not on-device,
    /// without weights and without a layer count. A model counts as on-device only if the locality
    /// policy accepts it and "remote_model" is absent or blank. If "model_info" is missing, `local`
    /// is a default element whose ValueKind is not Object, so the layer lookup is skipped. The
    /// layer count comes from "&lt;architecture&gt;.block_count" and must be a positive int.
    /// </summary>
    public async Task<OllamaInventory> InventoryAsync(string endpoint, CancellationToken ct = default) { endpoint = ValidateEndpoint(endpoint); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(12)); using var client = Client(); using var version = await GetAsync(client, endpoint + "/api/version", timeout.Token).ConfigureAwait(false); using var tags = await GetAsync(client, endpoint + "/api/tags", timeout.Token).ConfigureAwait(false); using var slots = new SemaphoreSlim(4); var models = await Task.WhenAll(tags.RootElement.GetProperty("models").EnumerateArray().Select(async item => { await slots.WaitAsync(timeout.Token).ConfigureAwait(false); try { string n = item.GetProperty("name").GetString()!; var caps = Strings(item, "capabilities"); bool onDevice = false, installedWeights = false; int? layers = null; try { var request = new { model = n }; using var r = await client.PostAsJsonAsync(endpoint + "/api/show", request, timeout.Token).ConfigureAwait(false); r.EnsureSuccessStatusCode(); using var body = await r.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false); using var doc = await JsonDocument.ParseAsync(body, cancellationToken: timeout.Token).ConfigureAwait(false); caps = Strings(doc.RootElement, "capabilities"); var remote = doc.RootElement.TryGetProperty("remote_host", out var rh) ? rh.GetString() : null; var hasCapabilityEvidence = doc.RootElement.TryGetProperty("capabilities", out _) || doc.RootElement.TryGetProperty("model_info", out _); onDevice = OllamaModelLocalityPolicy.HasAuthoritativeOnDeviceEvidence(n, hasCapabilityEvidence, remote) && (!doc.RootElement.TryGetProperty("remote_model", out var remoteModel) || string.IsNullOrWhiteSpace(remoteModel.GetString())); installedWeights = doc.RootElement.TryGetProperty("model_info", out var local) && OllamaModelLocalityPolicy.HasInstalledWeights(local); if (local.ValueKind == JsonValueKind.Object && local.TryGetProperty("general.architecture", out var arch) && arch.ValueKind == JsonValueKind.String && local.TryGetProperty(arch.GetString() + ".block_count", out var blocks) && blocks.ValueKind == JsonValueKind.Number && blocks.TryGetInt32(out var count) && count > 0) layers = count; } catch (HttpRequestException) { }
                // The semaphore slot is released in finally, so a cancelled or failed show call
                // does not starve the remaining models.
                return new OllamaInstalledModel(n, item.GetProperty("digest").GetString()!, Number(item, "size"), caps, onDevice) { HasInstalledWeights = installedWeights, LayerCount = layers }; } finally { slots.Release(); } })).ConfigureAwait(false);
            return new OllamaInventory(version.RootElement.GetProperty("version").GetString()!, models); }
    /// <summary>
    /// Passes no expected digest, so TestCoreAsync skips the digest-match check and only requires
    /// the model to be installed and on-device.
    /// </summary>
    public async Task<OllamaModelTest> TestAsync(string endpoint, string model, CancellationToken ct = default) => (await TestCoreAsync(endpoint, model, null, null, ct).ConfigureAwait(false)).AsModelTest();
    public async Task DeleteModelAsync(string endpoint, string model, CancellationToken ct = default)
    { endpoint = ValidateEndpoint(endpoint); model = NormalizeModel(model); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(30)); using var client = Client(); using var request = new HttpRequestMessage(HttpMethod.Delete, endpoint + "/api/delete") { Content = JsonContent.Create(new { model }) }; using var response = await client.SendAsync(request, timeout.Token).ConfigureAwait(false); if (!response.IsSuccessStatusCode) { string detail = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false); throw new InvalidOperationException($"Ollama could not delete '{model}' ({(int)response.StatusCode}): {detail}"); } }
    public async Task<OllamaModelTest> TestExactAsync(string endpoint, string model, string expectedDigest, Action? checkBeforeDispatch, CancellationToken ct) => (await ProbeExactAsync(endpoint, model, expectedDigest, checkBeforeDispatch, ct).ConfigureAwait(false)).AsModelTest();
    /// <summary>
    /// Rejects a blank digest, so the exact variants always compare the installed digest against
    /// the caller's expectation.
    /// </summary>
    public Task<OllamaToolProbeResult> ProbeExactAsync(string endpoint, string model, string expectedDigest, Action? checkBeforeDispatch, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedDigest);
        return TestCoreAsync(endpoint, model, expectedDigest, checkBeforeDispatch, ct);
    }
    /// <summary>
    /// Runs the tool-calling check and keeps two kinds of outcome apart. A malformed or unconfirmed
    /// response throws, while a well-formed reply without the right tool call returns Rejected.
    /// Models are matched by ModelKey, not raw name. Before sending, the model must be installed,
    /// match any expected digest and be on-device. The client timeout is infinite, so the linked
    /// 3-minute token alone limits the request. checkBeforeDispatch runs just before the POST,
    /// which gives the caller a last chance to abort. A pass requires exactly one call to
    /// "report_ready" whose arguments hold ready=true. The second inventory confirms the model is
    /// still present and on-device with the same digest.
    /// </summary>
    private async Task<OllamaToolProbeResult> TestCoreAsync(string endpoint, string model, string? expectedDigest, Action? checkBeforeDispatch, CancellationToken ct)
    { using var powerProtection = LocalInferencePowerPolicy.Default.Protect(LlmInteractivity.Interactive, ct, out ct); endpoint = ValidateEndpoint(endpoint); model = NormalizeModel(model); var key = ManagedOllamaArtifact.ModelKey(model); var inventory = await InventoryAsync(endpoint, ct).ConfigureAwait(false); var before = inventory.Models.SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == key) ?? throw new InvalidOperationException("Install this exact model before testing it."); if (expectedDigest is not null && !ManagedOllamaArtifact.SameDigest(expectedDigest, before.Digest)) throw new InvalidOperationException("The installed model changed. Refresh its version before testing."); if (!before.IsOnDevice) throw new InvalidOperationException("Ollama did not confirm on-device execution for this model. The local test was not sent."); using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMinutes(3)); using var client = Client(); client.Timeout = Timeout.InfiniteTimeSpan; var watch = System.Diagnostics.Stopwatch.StartNew(); checkBeforeDispatch?.Invoke(); using var response = await client.PostAsJsonAsync(endpoint + "/api/chat", new { model = before.Name, stream = false, think = false, keep_alive = "5m", messages = new[] { new { role = "user", content = "Call report_ready with ready=true. Do not write prose." } }, tools = new object[] { new { type = "function", function = new { name = "report_ready", description = "Report readiness for this isolated test. No external action is performed.", parameters = new { type = "object", properties = new { ready = new { type = "boolean" } }, required = new[] { "ready" } } } } }, options = new { num_ctx = 4096, num_predict = 128, temperature = 0 } }, timeout.Token).ConfigureAwait(false); response.EnsureSuccessStatusCode(); using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false), new JsonDocumentOptions { AllowDuplicateProperties = false }); var r = json.RootElement; if (r.ValueKind != JsonValueKind.Object || r.TryGetProperty("error", out _) || !r.TryGetProperty("done", out var done) || done.ValueKind != JsonValueKind.True || !r.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Ollama did not return a complete tool test response."); if (!r.TryGetProperty("model", out var echoed) || echoed.ValueKind != JsonValueKind.String || echoed.GetString() is not { Length: > 0 } value || ManagedOllamaArtifact.ModelKey(value) != key) throw new InvalidDataException("Ollama did not confirm the exact tested model in its response."); var passed = message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array && calls.GetArrayLength() == 1 && calls[0].ValueKind == JsonValueKind.Object && calls[0].TryGetProperty("function", out var f) && f.ValueKind == JsonValueKind.Object && f.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && name.GetString() == "report_ready" && f.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.Object && args.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.True; var after = await InventoryAsync(endpoint, ct).ConfigureAwait(false); var current = after.Models.SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == key); if (current is null || !current.IsOnDevice || !ManagedOllamaArtifact.SameDigest(current.Digest, before.Digest)) throw new InvalidOperationException("The model changed during the test. Test its new version again."); ct.ThrowIfCancellationRequested(); return new OllamaToolProbeResult(passed ? OllamaToolProbeVerdict.Passed : OllamaToolProbeVerdict.Failed, DateTimeOffset.UtcNow, watch.Elapsed); }
    /// <summary>
    /// Each call gets a new client from the factory. Buffered responses are capped at 8 MiB (8 *
    /// 1024 * 1024 bytes).
    /// </summary>
    private HttpClient Client() { var client = factory.CreateClient("SydeTor.VerifiedLocalInference"); client.MaxResponseContentBufferSize = 8 * 1024 * 1024; return client; }
    /// <summary>
    /// Parses the whole body into a JsonDocument that the caller must dispose. A non-success status
    /// throws before any parsing.
    /// </summary>
    private static async Task<JsonDocument> GetAsync(HttpClient client, string url, CancellationToken ct)
    { using var response = await client.GetAsync(url, ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)); }
    /// <summary>
    /// Returns an empty list when the property is missing or not an array, and silently skips array
    /// entries that are not strings.
    /// </summary>
    internal static IReadOnlyList<string> Strings(JsonElement json, string property) => json.TryGetProperty(property, out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToArray() : [];
    /// <summary>
    /// Returns 0 when the property is missing or is not a number that fits in an Int64, so progress
    /// and size fields never throw.
    /// </summary>
    internal static long Number(JsonElement json, string property) => json.TryGetProperty(property, out var value) && value.TryGetInt64(out var number) ? number : 0;

    /// <summary>
    /// Demands a loopback address even though ValidateEndpoint would accept remote HTTPS. The
    /// runtime lease is held for the whole probe, under a 4-minute deadline. The offset is drawn
    /// from 1 to 3, so the two colours always differ. For example, left=1 and offset=2 give
    /// right=(1+2)%4=3, so the first image is blue|yellow and the second is yellow|blue. A failed
    /// request returns the count of requests already passed, while a wrong answer returns index+1.
    /// Answers are truncated to 512 characters, and a digest change during the test throws.
    /// </summary>
    public async Task<LocalVisionProbe> TestVisionAsync(string endpoint, string model, ILocalLlmRuntimeManager runtime, CancellationToken ct = default)
    { using var powerProtection = LocalInferencePowerPolicy.Default.Protect(LlmInteractivity.Interactive, ct, out ct); endpoint = ValidateEndpoint(endpoint); model = NormalizeModel(model); var uri = new Uri(endpoint); if (!uri.IsLoopback) throw new InvalidOperationException("This synthetic model probe requires the local Ollama server."); using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromMinutes(4)); var token = deadline.Token; using var lease = await runtime.AcquireAsync(new LocalLlmRuntimeRequest("Ollama", model, null, LocalLlmWorkloadKind.Vision), token).ConfigureAwait(false); var inventory = await InventoryAsync(endpoint, token).ConfigureAwait(false); var before = inventory.Models.SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == ManagedOllamaArtifact.ModelKey(model)) ?? throw new InvalidOperationException("Install this exact model before testing it."); if (!before.IsOnDevice) throw new InvalidOperationException("Ollama did not confirm on-device execution. No image was sent."); using var client = Client(); client.Timeout = Timeout.InfiniteTimeSpan; var palette = new[] { "red", "blue", "green", "yellow" }; var left = RandomNumberGenerator.GetInt32(palette.Length); var right = (left + RandomNumberGenerator.GetInt32(1, palette.Length)) % palette.Length; var answers = new List<string>(); for (var index = 0; index < 2; index++) { var expectedLeft = palette[index == 0 ? left : right]; var expectedRight = palette[index == 0 ? right : left]; var image = Convert.ToBase64String(CreateColorImage(expectedLeft, expectedRight)); using var response = await client.PostAsJsonAsync(endpoint + "/api/chat", new { model, stream = false, think = false, keep_alive = "5m", messages = new[] { new { role = "user", content = "Identify the background color in each half of this image. Reply only with JSON {\"left\":\"color\",\"right\":\"color\"} using basic English color names.", images = new[] { image } } }, options = new { num_ctx = 8192, num_predict = 128, temperature = 0 } }, token).ConfigureAwait(false); using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false)); if (!response.IsSuccessStatusCode || json.RootElement.TryGetProperty("error", out _)) return new LocalVisionProbe(false, model, before.Digest, index, answers, "The runtime rejected the synthetic image. Check its matching vision component and runtime support."); var root = json.RootElement; var answer = root.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content) ? content.GetString() ?? "" : ""; answers.Add(answer.Length <= 512 ? answer : answer[..512]); if (!root.TryGetProperty("done", out var done) || done.ValueKind != JsonValueKind.True || !MatchesColors(answer, expectedLeft, expectedRight)) return new LocalVisionProbe(false, model, before.Digest, index + 1, answers, "Image inference did not satisfy the visual contract. A successful request alone is not vision proof."); } var after = await InventoryAsync(endpoint, token).ConfigureAwait(false); if (after.Models.SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == ManagedOllamaArtifact.ModelKey(model))?.Digest != before.Digest) throw new InvalidOperationException("The artifact changed during its image test; test the current version again."); return new LocalVisionProbe(true, model, before.Digest, 2, answers, "Passed two real image requests with reversed visual content and identical prompts. This is capability proof, not a general quality benchmark."); }
    /// <summary>
    /// Compares both colours after trimming, ignoring case.
    /// </summary>
    internal static bool MatchesColors(string answer, string left, string right)
    {
        // Unwraps a reply fenced in triple backticks by dropping the first line, which may be a
        // language tag, and the closing fence. For example, "```json\n{...}\n```" leaves "{...}".
        // A fence with no newline cannot hold JSON on its own line and fails.
        var value = answer.Trim(); if (value.StartsWith("```", StringComparison.Ordinal) && value.EndsWith("```", StringComparison.Ordinal)) { var firstLine = value.IndexOf('\n'); if (firstLine < 0) return false; value = value[(firstLine + 1)..^3].Trim(); }
        // If the parsed root is not an object, TryGetProperty throws InvalidOperationException,
        // which is caught below as a non-match.
        try { using var json = JsonDocument.Parse(value); return json.RootElement.TryGetProperty("left", out var l) && l.ValueKind == JsonValueKind.String && json.RootElement.TryGetProperty("right", out var r) && r.ValueKind == JsonValueKind.String && string.Equals(l.GetString()?.Trim(), left, StringComparison.OrdinalIgnoreCase) && string.Equals(r.GetString()?.Trim(), right, StringComparison.OrdinalIgnoreCase); }
        catch (JsonException) { return false; } catch (InvalidOperationException) { return false; }
    }
    /// <summary>
    /// The image is 256 pixels wide and 128 high, and each half is 128 columns of one colour.
    /// </summary>
    private const int ProbeImageWidth = 256;
    private const int ProbeImageHalfHeight = 128;

    /// <summary>
    /// Builds a minimal truecolour PNG by hand: the standard signature, then IHDR (bit depth 8,
    /// colour type 2 for RGB), IDAT and IEND. Each chunk is a big-endian length, then type and
    /// data, then a CRC-32 over type and data. The CRC is computed bitwise with the reflected
    /// polynomial and a final inversion. Each row is a filter byte 0 followed by 256 RGB triples,
    /// which gives 769 bytes per row and 98,432 uncompressed bytes before zlib. Only the four
    /// palette colours are accepted, and any other name throws.
    /// </summary>
    internal static byte[] CreateColorImage(string left, string right) { static byte[] Color(string value) => value switch { "red" => [255, 0, 0], "blue" => [0, 0, 255], "green" => [0, 255, 0], "yellow" => [255, 255, 0], _ => throw new ArgumentException("Unknown fixture color.") }; var leftRgb = Color(left); var rightRgb = Color(right); using var png = new MemoryStream(); static void Chunk(Stream output, string type, byte[] data) { Span<byte> length = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(length, data.Length); output.Write(length); var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); output.Write(typed); uint crc = 0xffffffffu; foreach (var value in typed) { crc ^= value; for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (uint)(0xedb88320 & -(int)(crc & 1)); } BinaryPrimitives.WriteUInt32BigEndian(length, ~crc); output.Write(length); } png.Write([137, 80, 78, 71, 13, 10, 26, 10]); var header = new byte[13]; BinaryPrimitives.WriteInt32BigEndian(header, ProbeImageWidth); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), ProbeImageHalfHeight); header[8] = 8; header[9] = 2; Chunk(png, "IHDR", header); using var raw = new MemoryStream(); using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true)) { for (var row = 0; row < ProbeImageHalfHeight; row++) { zlib.WriteByte(0); for (var column = 0; column < ProbeImageWidth; column++) zlib.Write(column < ProbeImageWidth / 2 ? leftRgb : rightRgb); } } Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", []); return png.ToArray(); }

    /// <summary>
    /// Streams the server's newline-delimited JSON progress as it arrives. The stream only counts
    /// as complete if some line reported status "success" and the model then appears in the
    /// inventory.
    /// </summary>
    public async IAsyncEnumerable<OllamaPullProgress> PullAsync(string endpoint, string model, [EnumeratorCancellation] CancellationToken ct = default)
    {
        endpoint = ValidateEndpoint(endpoint);
        model = NormalizeModel(model);
        using var client = Client();
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint + "/api/pull") { Content = JsonContent.Create(new { model, stream = true }) };
        // The infinite client timeout must be set before SendAsync because a large download can
        // run much longer than the default. Only the caller's token can stop it.
        client.Timeout = Timeout.InfiniteTimeSpan;
        // ResponseHeadersRead returns as soon as headers arrive, so progress lines are read as the
        // server writes them instead of after the whole body is buffered.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); response.EnsureSuccessStatusCode(); using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false); using var reader = new StreamReader(stream);
        bool succeeded = false;
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Blank lines between JSON objects are skipped rather than parsed.
            if (line.Length == 0) continue;
            // Any line longer than 65,536 characters ends the download, so no line that long is
            // ever passed to JsonDocument.Parse.
            if (line.Length > 65536) throw new InvalidDataException("Ollama returned an oversized download status.");
            using var json = JsonDocument.Parse(line);
            var root = json.RootElement;
            // An "error" object on any line ends the enumeration with the server's message.
            if (root.TryGetProperty("error", out var error)) throw new InvalidOperationException("Ollama: " + error.GetString());
            var status = root.TryGetProperty("status", out var s) ? s.GetString() ?? "Downloading" : "Downloading";
            // Once any line reports "success" the flag stays true. A missing status is reported as
            // "Downloading".
            succeeded |= status == "success";
            yield return new OllamaPullProgress(status, Number(root, "completed"), Number(root, "total"));
        }
        // A connection that closes without a success line is treated as incomplete and reported as
        // retryable.
        if (!succeeded) throw new IOException("The download connection ended before Ollama confirmed success. Retry to resume the download.");
        var inventory = await InventoryAsync(endpoint, ct).ConfigureAwait(false);
        // The model must be listed by its exact name or with ":latest" appended, ignoring case.
        // For example, pulling "llama3" is satisfied by "llama3:latest".
        if (!inventory.Models.Any(m => m.Name.Equals(model, StringComparison.OrdinalIgnoreCase) || m.Name.Equals(model + ":latest", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Ollama reported success but the model is not in its installed list. Refresh before using it.");
    }
}
