/*
 * Chat, vision, streaming and embedding calls over the OpenAI-compatible HTTP API
 * ({BaseUrl}/chat/completions, /embeddings, /models). Hosted services that speak the same API
 * derive from it and change only the name, endpoint, key rule and model lists. Provider errors come
 * back as an unsuccessful LlmResponse with the HTTP status and the provider's message; a 429 or 5xx
 * or a network fault is marked transient so the router may move on to the fallback.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Every chat entry point builds a messages array and goes through SendChatAsync. It adds an
/// optional system message and the known generation settings, gets a client from CreateClientAsync,
/// and reads either a whole completion or a server-sent-event stream, taking token counts from
/// ReadUsage. GenerateEmbeddingsAsync sends all texts in one request and answers one response per
/// text. Derived providers change behaviour through the virtual properties and
/// ApplyDefaultRequestHeaders. CreateClientAsync returns null when a required key is missing, and
/// each caller turns that into a non-transient failure or the built-in model list.
/// </summary>
public class OpenAILlmProvider : ILlmProvider, IToolUseProviderSource
{
    /// <summary>Error bodies are cut to this many characters before they reach a message.</summary>
    private const int MaxErrorChars = 500;

    private readonly ILogger _logger;
    private readonly ILlmApiKeyProvider _keys;
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Stays null until the ToolUseProvider property is first read, then holds the provider built
    /// there.
    /// </summary>
    private IToolUseProvider? _toolUse;

    /// <summary>
    /// Forwards to the protected constructor, which takes a plain ILogger so derived providers can
    /// pass a logger of their own category.
    /// </summary>
    public OpenAILlmProvider(ILogger<OpenAILlmProvider> logger, ILlmApiKeyProvider keys, IHttpClientFactory http)
        : this((ILogger)logger, keys, http)
    {
    }

    protected OpenAILlmProvider(ILogger logger, ILlmApiKeyProvider keys, IHttpClientFactory http)
    {
        _logger = logger;
        _keys = keys;
        _http = http;
    }

    public virtual string ProviderName => "OpenAI";
    protected virtual bool RequiresApiKey => true;
    protected virtual string BaseUrl => "https://api.openai.com/v1";
    /// <summary>
    /// Used when a chat call names no model or a blank one, and by TestConnectivityAsync.
    /// </summary>
    protected virtual string DefaultModel => "gpt-5-mini";
    /// <summary>
    /// The fallback answer of GetAvailableModelsAsync; SupportsModel also accepts these names
    /// whatever the prefix list holds.
    /// </summary>
    protected virtual IReadOnlyList<string> DefaultModels => ["gpt-5-mini", "gpt-5", "gpt-5-nano"];
    /// <summary>Listed models are kept only when they start with one of these; empty keeps all.</summary>
    protected virtual IReadOnlyList<string> CatalogModelPrefixes => ["gpt-", "o"];
    protected virtual IReadOnlyList<string> PreferredModels => DefaultModels;
    /// <summary>
    /// Matched as prefixes by SupportsVision, so "gpt-4o-mini" counts as a vision model because it
    /// starts with "gpt-4o".
    /// </summary>
    protected virtual IReadOnlyList<string> VisionModels => ["gpt-5", "gpt-4o", "gpt-4.1"];

    /// <summary>Tool-use turns against the same endpoint and key, built on first use.</summary>
    IToolUseProvider? IToolUseProviderSource.ToolUseProvider => _toolUse ??= new ToolUse.OpenAIStyleToolUseProvider(
        ProviderName,
        BaseUrl + "/chat/completions",
        async ct => RequiresApiKey ? new AuthenticationHeaderValue("Bearer", await GetApiKeyAsync().WaitAsync(ct).ConfigureAwait(false)) : null,
        _http,
        Microsoft.Extensions.Logging.Abstractions.NullLogger<ToolUse.OpenAIStyleToolUseProvider>.Instance);

    /// <summary>
    /// Case-insensitive, so "GPT-5-mini" is accepted through the "gpt-5" prefix.
    /// </summary>
    public virtual bool SupportsVision(string model)
        => VisionModels.Any(prefix => model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public virtual bool SupportsEmbeddings => true;
    /// <summary>
    /// Used when GenerateEmbeddingsAsync receives a blank model name.
    /// </summary>
    public virtual string? DefaultEmbeddingModel => "text-embedding-3-small";
    public virtual bool SupportsStreaming => true;

    /// <summary>
    /// A blank name is rejected. With the default prefixes "o3-mini" passes through "o", and so
    /// does any other name starting with "o"; "text-embedding-3-small" fails, so embedding models
    /// drop out of GetAvailableModelsAsync. An empty prefix list accepts every non-blank name.
    /// </summary>
    public virtual bool SupportsModel(string model)
        => !string.IsNullOrWhiteSpace(model)
           && (CatalogModelPrefixes.Count == 0
               || CatalogModelPrefixes.Any(prefix => model.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
               || DefaultModels.Contains(model, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Called by CreateClientAsync on each client it gets from the factory, so the header is set on
    /// that client instance. An empty key sets no header, which is how keyless providers send none.
    /// </summary>
    protected virtual void ApplyDefaultRequestHeaders(HttpClient client, string apiKey)
    {
        if (!string.IsNullOrEmpty(apiKey))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
    }

    /// <summary>The stored key for this provider, or an empty string when none is stored.</summary>
    protected async Task<string> GetApiKeyAsync()
        => await _keys.GetApiKeyAsync(ProviderName).ConfigureAwait(false) ?? string.Empty;

    /// <summary>
    /// One user message without streaming; a "system" setting becomes a leading system message
    /// inside SendChatAsync.
    /// </summary>
    public Task<LlmResponse> GenerateResponseAsync(string prompt, string model, Dictionary<string, object>? executionSettings = null)
        => SendChatAsync(new JsonArray(Message("user", prompt)), model, executionSettings, onChunk: null);

    public Task<LlmResponse> GenerateVisionResponseAsync(string prompt, string imageBase64, string model, Dictionary<string, object>? executionSettings = null)
    {
        // A bare base64 string is sent as a PNG data URI; a caller that already built a data URI
        // keeps its own media type.
        var url = imageBase64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? imageBase64 : "data:image/png;base64," + imageBase64;
        // The multi-part content form: a text part followed by an image_url part.
        var content = new JsonArray(
            new JsonObject { ["type"] = "text", ["text"] = prompt },
            new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = url } });
        // A single user message whose content is the part array rather than a string.
        return SendChatAsync(new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }), model, executionSettings, onChunk: null);
    }

    /// <summary>
    /// Same message as GenerateResponseAsync, but each non-empty delta is passed to onChunk while
    /// the whole text is still gathered and returned.
    /// </summary>
    public Task<LlmResponse> GenerateStreamingResponseAsync(string prompt, string model, Func<string, Task> onChunk, Dictionary<string, object>? executionSettings = null)
        => SendChatAsync(new JsonArray(Message("user", prompt)), model, executionSettings, onChunk);

    public async Task<List<string>> GetAvailableModelsAsync()
    {
        try
        {
            // With no usable key the built-in list is returned without any network call.
            using var client = await CreateClientAsync().ConfigureAwait(false);
            if (client is null) return [.. DefaultModels];
            using var response = await client.GetAsync(BaseUrl + "/models").ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return [.. DefaultModels];
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Reads data[].id, keeps names SupportsModel accepts, removes duplicates and sorts
            // ordinally: ids "gpt-5", "dall-e-3", "o3", "gpt-5" give "gpt-5", "o3". A missing data
            // field or a non-array value throws an exception that the catch below handles.
            var listed = document.RootElement.GetProperty("data").EnumerateArray()
                .Select(item => item.TryGetProperty("id", out var id) ? id.GetString() : null)
                .OfType<string>()
                .Where(SupportsModel)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
            // A reply with no accepted model falls back to the built-in list instead of an empty
            // one.
            return listed.Count > 0 ? listed : [.. DefaultModels];
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or TaskCanceledException)
        {
            _logger.LogDebug(ex, "Listing models for {Provider} failed; using the built-in list", ProviderName);
            return [.. DefaultModels];
        }
    }

    public async Task<(bool success, string message)> TestConnectivityAsync()
    {
        // A minimal call to DefaultModel; ApplyGenerationSettings maps max_tokens to
        // max_completion_tokens, so the answer stays short.
        var response = await GenerateResponseAsync("Reply with OK.", DefaultModel,
            new Dictionary<string, object> { ["max_tokens"] = 16 }).ConfigureAwait(false);
        // The reported model is the provider's own name for it when the reply carried one, else
        // DefaultModel.
        return response.Success ? (true, $"{ProviderName} answered with {response.Model}.") : (false, response.ErrorMessage ?? "The provider did not answer.");
    }

    public async Task<LlmEmbeddingResponse> GenerateEmbeddingAsync(string text, string model, Dictionary<string, object>? executionSettings = null)
    {
        var batch = await GenerateEmbeddingsAsync([text], model, executionSettings).ConfigureAwait(false);
        // GenerateEmbeddingsAsync returns one entry per input, failures included, so a one-text
        // batch always has index 0.
        return batch[0];
    }

    public async Task<List<LlmEmbeddingResponse>> GenerateEmbeddingsAsync(IList<string> texts, string model, Dictionary<string, object>? executionSettings = null)
    {
        // An empty batch returns at once, with no key lookup or request.
        if (texts.Count == 0) return [];
        // A blank model becomes DefaultEmbeddingModel, or an empty string when that is null.
        model = string.IsNullOrWhiteSpace(model) ? DefaultEmbeddingModel ?? string.Empty : model;
        var started = Environment.TickCount64;
        // Builds one failed entry per input so results stay aligned with texts by position; the
        // elapsed time is measured when Fail runs.
        List<LlmEmbeddingResponse> Fail(string error, bool transient) => [.. texts.Select(_ => new LlmEmbeddingResponse
        {
            Success = false, Provider = ProviderName, Model = model, ErrorMessage = error, IsTransient = transient,
            ResponseTimeMs = (int)(Environment.TickCount64 - started)
        })];

        // Checked before any key lookup, and marked non-transient because retrying cannot help.
        if (!SupportsEmbeddings) return Fail($"{ProviderName} does not provide embeddings.", false);
        try
        {
            using var client = await CreateClientAsync().ConfigureAwait(false);
            if (client is null) return Fail($"No API key is stored for {ProviderName}.", false);
            // All texts go in one request as the input array, in caller order.
            var body = new JsonObject { ["model"] = model, ["input"] = new JsonArray([.. texts.Select(t => (JsonNode?)JsonValue.Create(t))]) };
            using var response = await client.PostAsync(BaseUrl + "/embeddings", Json(body)).ConfigureAwait(false);
            // The body is read before the status check so BuildApiError can quote the provider's
            // message.
            var payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Fail(BuildApiError(response.StatusCode, payload), IsTransientStatus(response.StatusCode));

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // Token usage comes from usage.prompt_tokens, or 0 when absent; a value that is not an
            // int32 throws, and the parse catch below handles it.
            var tokens = root.TryGetProperty("usage", out var usage) && usage.TryGetProperty("prompt_tokens", out var pt) ? pt.GetInt32() : 0;
            var elapsed = (int)(Environment.TickCount64 - started);
            // Vectors are matched to inputs by their index, so an out-of-order reply still lines up.
            var vectors = new float[texts.Count][];
            foreach (var item in root.GetProperty("data").EnumerateArray())
            {
                // A missing index counts as 0; an out-of-range index is dropped, leaving that slot
                // empty.
                var index = item.TryGetProperty("index", out var i) ? i.GetInt32() : 0;
                if (index >= 0 && index < vectors.Length)
                    vectors[index] = [.. item.GetProperty("embedding").EnumerateArray().Select(v => v.GetSingle())];
            }
            // Tokens are split by integer division: 10 tokens over 3 texts gives 3 each. An input
            // whose slot got no vector, or an empty one, fails alone while the others succeed.
            return [.. vectors.Select(vector => vector is { Length: > 0 }
                ? new LlmEmbeddingResponse { Success = true, Provider = ProviderName, Model = model, Vector = vector, TokenCount = tokens / texts.Count, ResponseTimeMs = elapsed }
                : new LlmEmbeddingResponse { Success = false, Provider = ProviderName, Model = model, ErrorMessage = "The provider returned no vector for this input.", ResponseTimeMs = elapsed })];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Connection faults and HttpClient timeouts, which surface as TaskCanceledException,
            // are transient.
            return Fail($"{ProviderName} could not be reached: {ex.Message}", true);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // A reply that arrived but cannot be read is not transient.
            return Fail($"{ProviderName} returned an unreadable embedding reply.", false);
        }
    }

    private async Task<LlmResponse> SendChatAsync(JsonArray messages, string model, Dictionary<string, object>? settings, Func<string, Task>? onChunk)
    {
        // A blank model falls back to DefaultModel, so the Failure helper and the request both
        // report the model actually asked for.
        model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model;
        var started = Environment.TickCount64;
        LlmResponse Failure(string error, bool transient) => new()
        {
            Success = false, WasSuccessful = false, Provider = ProviderName, Model = model, ErrorMessage = error,
            IsTransient = transient, ResponseTimeMs = (int)(Environment.TickCount64 - started)
        };

        // Only a non-empty string "system" setting counts. Inserting at index 0 puts it before the
        // user message.
        if (settings is not null && settings.TryGetValue("system", out var system) && system is string systemText && systemText.Length > 0)
            messages.Insert(0, Message("system", systemText));
        var body = new JsonObject { ["model"] = model, ["messages"] = messages };
        // Runs before the try, after the body already holds model and messages.
        ApplyGenerationSettings(body, settings);
        if (onChunk is not null)
        {
            body["stream"] = true;
            // include_usage asks for a final chunk carrying token counts, which ReadStreamAsync
            // picks up.
            body["stream_options"] = new JsonObject { ["include_usage"] = true };
        }

        try
        {
            using var client = await CreateClientAsync().ConfigureAwait(false);
            if (client is null) return Failure($"No API key is stored for {ProviderName}.", false);
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/chat/completions") { Content = Json(body) };
            // ResponseHeadersRead returns once the headers arrive, so a stream can be read as it
            // comes instead of being buffered whole.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The error body goes into the returned message; the log line records only
                // provider, status and model.
                var error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                _logger.LogWarning("{Provider} returned HTTP {Status} for {Model}", ProviderName, (int)response.StatusCode, model);
                return Failure(BuildApiError(response.StatusCode, error), IsTransientStatus(response.StatusCode));
            }

            var (content, reasoning, reportedModel, input, output) = onChunk is null
                ? ReadCompletion(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                : await ReadStreamAsync(response, onChunk).ConfigureAwait(false);
            // Missing counts add 0 to the totals. With input 12 and output absent, TotalTokens is
            // 12 and UsageMeasurementComplete is false.
            return new LlmResponse
            {
                Success = true,
                WasSuccessful = true,
                Content = content,
                ReasoningContent = reasoning,
                Provider = ProviderName,
                Model = string.IsNullOrWhiteSpace(reportedModel) ? model : reportedModel,
                InputTokens = input ?? 0,
                OutputTokens = output ?? 0,
                TotalTokens = (input ?? 0) + (output ?? 0),
                UsageMeasurementComplete = input.HasValue && output.HasValue,
                ResponseTimeMs = (int)(Environment.TickCount64 - started)
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Exceptions thrown by onChunk that are not listed here reach the caller unchanged.
            return Failure($"{ProviderName} could not be reached: {ex.Message}", true);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // In a stream, chunks already passed to onChunk stay delivered even though the call
            // then reports failure.
            return Failure($"{ProviderName} returned an unreadable reply.", false);
        }
    }

    /// <summary>
    /// Reads only the first choice. A content value that is not a string, such as null, becomes an
    /// empty string.
    /// </summary>
    private static (string Content, string? Reasoning, string? Model, int? Input, int? Output) ReadCompletion(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        var message = root.GetProperty("choices")[0].GetProperty("message");
        var content = message.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : string.Empty;
        var reasoning = message.TryGetProperty("reasoning_content", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        var reported = root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        var (input, output) = ReadUsage(root);
        return (content, reasoning, reported, input, output);
    }

    private static async Task<(string Content, string? Reasoning, string? Model, int? Input, int? Output)> ReadStreamAsync(HttpResponseMessage response, Func<string, Task> onChunk)
    {
        var content = new StringBuilder();
        string? reported = null;
        int? input = null, output = null;
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
        // Reads the server-sent events line by line; lines not starting with "data:", such as
        // blank separators, are skipped.
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            // The [DONE] marker ends reading even if more lines follow.
            if (data == "[DONE]") break;
            if (data.Length == 0) continue;
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String) reported = m.GetString();
            // The usage chunk usually arrives last with an empty choices array; if several carry
            // usage, the last one wins.
            if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object) (input, output) = ReadUsage(root);
            // Checking the array length keeps usage-only chunks out of the content path.
            if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                && choices[0].TryGetProperty("delta", out var delta)
                && delta.TryGetProperty("content", out var piece) && piece.ValueKind == JsonValueKind.String)
            {
                var text = piece.GetString()!;
                // Empty pieces are skipped so onChunk is never called with "".
                if (text.Length == 0) continue;
                content.Append(text);
                // Awaited before the next line is read, so a slow callback slows the reading of
                // the stream.
                await onChunk(text).ConfigureAwait(false);
            }
        }
        // Reasoning is always null for streamed replies, since only delta content is read.
        return (content.ToString(), null, reported, input, output);
    }

    private static (int? Input, int? Output) ReadUsage(JsonElement root)
    {
        // A missing or non-object usage gives (null, null); each count is also null when absent or
        // not an int32.
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return (null, null);
        int? Read(string name) => usage.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : null;
        return (Read("prompt_tokens"), Read("completion_tokens"));
    }

    /// <summary>Copies the known generation settings onto the request body.</summary>
    private static void ApplyGenerationSettings(JsonObject body, Dictionary<string, object>? settings)
    {
        // Null settings leave the body as built.
        if (settings is null) return;
        // Unlisted keys, "system" among them, are ignored here.
        foreach (var (key, value) in settings)
        {
            switch (key)
            {
                case "max_tokens" or "max_completion_tokens" or "maxTokens":
                    // Three spellings all land on max_completion_tokens; when more than one is
                    // present, the one met later in enumeration wins. Invariant culture makes a
                    // string such as "16" convert the same under any locale.
                    body["max_completion_tokens"] = Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "temperature" or "top_p":
                    // The key is copied as is, so "temperature" given as "0.7" becomes 0.7.
                    body[key] = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "response_format" when value is string format:
                    // A string becomes an object: "json_object" turns into {"type":"json_object"}.
                    // Non-string values are ignored.
                    body["response_format"] = new JsonObject { ["type"] = format };
                    break;
                case "reasoning_effort" when value is string effort:
                    body["reasoning_effort"] = effort;
                    break;
            }
        }
    }

    /// <summary>A client with this provider's headers, or null when a required key is missing.</summary>
    private async Task<HttpClient?> CreateClientAsync()
    {
        // The key store is consulted only when a key is required.
        var apiKey = RequiresApiKey ? await GetApiKeyAsync().ConfigureAwait(false) : string.Empty;
        // A whitespace-only key counts as missing.
        if (RequiresApiKey && string.IsNullOrWhiteSpace(apiKey)) return null;
        // A named client, so settings the host registers under ProviderName apply to it.
        var client = _http.CreateClient(ProviderName);
        ApplyDefaultRequestHeaders(client, apiKey);
        return client;
    }

    private static JsonObject Message(string role, string content) => new() { ["role"] = role, ["content"] = content };

    private static StringContent Json(JsonNode body) => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// A 429 or any status of 500 and above is transient; 400, 401 and 404 are not.
    /// </summary>
    private static bool IsTransientStatus(HttpStatusCode status) => status == HttpStatusCode.TooManyRequests || (int)status >= 500;

    /// <summary>"HTTP 401: message" with the provider's error message when the body carries one.</summary>
    private static string BuildApiError(HttpStatusCode status, string body)
    {
        string? message = null;
        try
        {
            using var document = JsonDocument.Parse(body);
            // The error may be a plain string or an object with a message;
            // {"error":{"message":"Invalid key"}} with 401 gives "HTTP 401: Invalid key".
            if (document.RootElement.TryGetProperty("error", out var error))
                message = error.ValueKind == JsonValueKind.String ? error.GetString()
                    : error.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch (JsonException)
        {
        }

        // When the body is not JSON or has no usable message, the raw body is used.
        message ??= body;
        if (message.Length > MaxErrorChars) message = message[..MaxErrorChars];
        // The trim drops the separator when the message is empty: an empty body fails to parse, so
        // the message is "" and the result is "HTTP 502".
        return $"HTTP {(int)status}: {message}".TrimEnd(' ', ':');
    }
}
