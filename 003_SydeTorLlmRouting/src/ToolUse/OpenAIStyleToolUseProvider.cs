/*
 * Tool-use turns over an OpenAI-compatible /chat/completions endpoint. The provider-neutral
 * transcript becomes chat messages: tool calls ride on the assistant message, each tool result is
 * its own "tool" message, and images become data-URI parts. Offered tools are sent as functions.
 * The reply's text and tool calls come back in the order the API gives them (text first). HTTP
 * errors are reported on the response rather than thrown; sending goes through ToolUseHttpRetry,
 * so the attempt count and wait budget follow the turn's retry policy.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.ToolUse;

/// <summary>
/// ChatAsync builds the JSON body, sends it through ToolUseHttpRetry and turns the reply into a
/// ChatToolUseResponse, either from ParseResponse on success or from ErrorMessage on an HTTP error
/// status.
/// </summary>
public sealed class OpenAIStyleToolUseProvider : IToolUseProvider
{
    private readonly string _endpoint;
    /// <summary>
    /// Called once per ChatAsync before sending, so every retry attempt of a turn carries the same
    /// header value; a null result sends no Authorization header.
    /// </summary>
    private readonly Func<CancellationToken, Task<AuthenticationHeaderValue?>> _authorization;
    private readonly IHttpClientFactory _http;
    private readonly ILogger _logger;
    /// <summary>
    /// When this or _echoReasoning is true, assistant turns carry their reasoning as
    /// "reasoning_content" (see AddMessage); with both false, reasoning parts are left out of the
    /// request.
    /// </summary>
    private readonly bool _requiresReasoningEcho;
    /// <summary>
    /// Handed to ToolUseHttpRetry.ResolvePolicy together with the request, which yields the attempt
    /// count and wait limits used for sending.
    /// </summary>
    private readonly int? _maxRetries;
    private readonly bool _echoReasoning;

    /// <param name="endpoint">The full chat completions URL.</param>
    /// <param name="authorization">The header to send, or null to send none.</param>
    /// <param name="requiresReasoningEcho">The endpoint rejects assistant turns whose reasoning is dropped, so reasoning is always echoed.</param>
    /// <param name="maxRetries">Upper bound on attempts per turn; null keeps the turn's policy.</param>
    /// <param name="echoReasoning">Echo earlier reasoning back on assistant turns.</param>
    public OpenAIStyleToolUseProvider(
        string providerName,
        string endpoint,
        Func<CancellationToken, Task<AuthenticationHeaderValue?>> authorization,
        IHttpClientFactory http,
        ILogger<OpenAIStyleToolUseProvider> logger,
        bool requiresReasoningEcho = false,
        int? maxRetries = null,
        bool echoReasoning = false)
    {
        ProviderName = providerName;
        _endpoint = endpoint;
        _authorization = authorization;
        _http = http;
        _logger = logger;
        _requiresReasoningEcho = requiresReasoningEcho;
        _maxRetries = maxRetries;
        _echoReasoning = echoReasoning;
    }

    public string ProviderName { get; }

    public async Task<ChatToolUseResponse> ChatAsync(ChatToolUseRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = BuildBody(request);
        var policy = ToolUseHttpRetry.ResolvePolicy(request, _maxRetries);
        // Resolved before any attempt, so a header fetched here is not refreshed between retries.
        var authorization = await _authorization(ct).ConfigureAwait(false);
        // A named client per provider name, disposed when the turn ends.
        using var client = _http.CreateClient(ProviderName);
        // The body is serialized once; the lambda below wraps the same string in a new
        // HttpRequestMessage on every attempt, because a request message can be sent only once.
        var json = body.ToJsonString();
        using var response = await ToolUseHttpRetry.SendAsync(
            client,
            () =>
            {
                var message = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                message.Headers.Authorization = authorization;
                return message;
            },
            HttpCompletionOption.ResponseContentRead,
            _logger,
            ProviderName,
            ct,
            policy.MaxAttempts,
            totalWaitBudget: policy.TotalWaitBudget,
            maxRetryAfter: policy.MaxRetryAfter).ConfigureAwait(false);
        // Read before the status check so that an error body can also be turned into the error
        // text.
        var payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // HTTP failures come back as a failed response rather than an exception, with text such as
        // "HTTP 429: " followed by the message ErrorMessage extracts.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("{Provider} tool-use call returned HTTP {Status}", ProviderName, (int)response.StatusCode);
            return new ChatToolUseResponse
            {
                Success = false,
                Error = $"HTTP {(int)response.StatusCode}: {ErrorMessage(payload)}",
                Provider = ProviderName,
                Model = request.Model,
                StopReason = ChatStopReason.Error
            };
        }

        return ParseResponse(payload, request.Model);
    }

    /// <summary>Yields no progress events; the caller reads the result of the finished turn from ChatAsync.</summary>
    public async IAsyncEnumerable<ToolUseStreamEvent> StreamAsync(
        ChatToolUseRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The turn is sent and answered here, but its response is discarded.
        await ChatAsync(request, ct).ConfigureAwait(false);
        yield break;
    }

    private JsonObject BuildBody(ChatToolUseRequest request)
    {
        var messages = new JsonArray();
        // A blank or whitespace-only system prompt adds no system message.
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt });
        foreach (var message in request.Messages)
            AddMessage(messages, message);

        var body = new JsonObject { ["model"] = request.Model, ["messages"] = messages };
        // Tools and tool_choice are sent only inside this block, so RequireToolCall has no effect
        // when tools are disabled or none are offered.
        if (!request.DisableToolCalls && request.Tools.Count > 0)
        {
            // The schema is deep-cloned because a JsonNode can have only one parent; attaching the
            // tool's own node to this tree would fail or detach it.
            body["tools"] = new JsonArray([.. request.Tools.Select(tool => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = tool.InputSchema.DeepClone()
                }
            })]);
            if (request.RequireToolCall) body["tool_choice"] = "required";
        }

        var options = request.Options;
        // MaxOutputTokens takes precedence over MaxTokens: for example MaxOutputTokens null and
        // MaxTokens 1024 sends max_completion_tokens 1024, while a value of 0 or below, or
        // SuppressOutputTokenLimit set to true, sends no limit.
        var maxTokens = options?.GenerationParameters?.MaxOutputTokens ?? options?.MaxTokens;
        if (maxTokens is > 0 && options?.SuppressOutputTokenLimit != true) body["max_completion_tokens"] = maxTokens.Value;
        // Temperature is sent only when the options set one; otherwise the endpoint's default
        // applies.
        if (options?.Temperature is { } temperature) body["temperature"] = temperature;
        return body;
    }

    private void AddMessage(JsonArray messages, ChatMessage message)
    {
        // Each tool result becomes its own "tool" message placed before the message's own entry,
        // whatever the message's role.
        var results = message.Parts.OfType<ToolResultPart>().ToList();
        foreach (var result in results)
            messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = result.ToolUseId, ["content"] = result.Content });
        // A Tool-role message contributes only those result messages.
        if (message.Role == ChatRole.Tool) return;

        // Text parts are joined with no separator, so "Hel" and "lo" become "Hello".
        var text = string.Concat(message.Parts.OfType<TextPart>().Select(p => p.Text));
        var images = message.Parts.OfType<ImagePart>().ToList();
        var calls = message.Parts.OfType<ToolUsePart>().ToList();
        // A message with no text, images or tool calls adds no entry, although its tool results
        // were already added above.
        if (text.Length == 0 && images.Count == 0 && calls.Count == 0) return;

        // Every role other than Assistant and System is sent as "user".
        var role = message.Role switch { ChatRole.Assistant => "assistant", ChatRole.System => "system", _ => "user" };
        var entry = new JsonObject { ["role"] = role };
        // Images are sent only on user entries, as a content array with the text first; on
        // assistant or system entries the images are dropped and only the text is sent.
        if (images.Count > 0 && role == "user")
        {
            var content = new JsonArray();
            if (text.Length > 0) content.Add(new JsonObject { ["type"] = "text", ["text"] = text });
            foreach (var image in images)
                content.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = $"data:{image.MediaType};base64,{image.Base64Data}" } });
            entry["content"] = content;
        }
        else
        {
            // With no text, content is JSON null, as for an assistant turn that only carries tool
            // calls.
            entry["content"] = text.Length > 0 ? text : null;
        }

        if (role == "assistant")
        {
            // Reasoning parts are joined and attached only to assistant entries, and only when one
            // of the two echo flags is set.
            var reasoning = string.Concat(message.Parts.OfType<ReasoningPart>().Select(p => p.Text));
            if (reasoning.Length > 0 && (_echoReasoning || _requiresReasoningEcho)) entry["reasoning_content"] = reasoning;
            if (calls.Count > 0)
            {
                entry["tool_calls"] = new JsonArray([.. calls.Select(call => (JsonNode)new JsonObject
                {
                    // Arguments go out as a JSON string rather than an object, in the shape this
                    // API uses for function calls.
                    ["id"] = call.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Input.ToJsonString() }
                })]);
            }
        }

        messages.Add(entry);
    }

    private ChatToolUseResponse ParseResponse(string payload, string requestedModel)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // Only the first choice is read; a missing "choices" property or an empty array
            // throws, and the catch below turns that into a failed response.
            var choice = root.GetProperty("choices")[0];
            var message = choice.GetProperty("message");
            var parts = new List<ChatContentPart>();
            // OrderedParts keeps the order reasoning, then text, then the tool calls in the order
            // the reply lists them.
            if (message.TryGetProperty("reasoning_content", out var reasoning) && reasoning.ValueKind == JsonValueKind.String && reasoning.GetString() is { Length: > 0 } reasoningText)
                parts.Add(new ReasoningPart(reasoningText));
            var text = message.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String ? content.GetString() : null;
            if (!string.IsNullOrEmpty(text)) parts.Add(new TextPart(text));
            var calls = new List<ToolUsePart>();
            if (message.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
            {
                foreach (var call in toolCalls.EnumerateArray())
                {
                    var function = call.GetProperty("function");
                    var arguments = function.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                    // Blank arguments, or arguments that parse to something other than an object
                    // such as an array, become an empty object; malformed JSON throws and fails
                    // the whole reply.
                    var input = string.IsNullOrWhiteSpace(arguments) ? new JsonObject() : JsonNode.Parse(arguments) as JsonObject ?? new JsonObject();
                    // A JSON null id gets a fresh GUID and a null name becomes an empty string,
                    // but a call without an "id" or "name" property throws.
                    var part = new ToolUsePart(call.GetProperty("id").GetString() ?? Guid.NewGuid().ToString("N"), function.GetProperty("name").GetString() ?? "", input);
                    calls.Add(part);
                    parts.Add(part);
                }
            }

            var finish = choice.TryGetProperty("finish_reason", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            ChatUsage? usage = null;
            // Usage is reported only when both prompt_tokens and completion_tokens are present;
            // cached_tokens defaults to 0 when absent or not an integer.
            if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object
                && u.TryGetProperty("prompt_tokens", out var inputTokens) && u.TryGetProperty("completion_tokens", out var output))
            {
                var cached = u.TryGetProperty("prompt_tokens_details", out var details) && details.ValueKind == JsonValueKind.Object
                    && details.TryGetProperty("cached_tokens", out var c) && c.TryGetInt32(out var cachedTokens) ? cachedTokens : 0;
                usage = new ChatUsage(inputTokens.GetInt32(), output.GetInt32()) { CachedInputTokens = cached };
            }

            return new ChatToolUseResponse
            {
                Success = true,
                Provider = ProviderName,
                Model = requestedModel,
                ReportedModel = root.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null,
                Text = text,
                ToolCalls = calls,
                OrderedParts = parts,
                StopReason = calls.Count > 0 || finish == "tool_calls" ? ChatStopReason.ToolUse
                    : finish switch { "length" => ChatStopReason.MaxTokens, "content_filter" => ChatStopReason.Refusal, _ => ChatStopReason.EndTurn },
                Usage = usage,
                ResponseId = root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            // Only the listed parse and shape exceptions end up here; any other exception from
            // parsing propagates to the caller.
            return new ChatToolUseResponse
            {
                Success = false,
                Error = $"{ProviderName} returned an unreadable tool-use reply.",
                Provider = ProviderName,
                Model = requestedModel,
                StopReason = ChatStopReason.Error
            };
        }
    }

    private static string ErrorMessage(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.TryGetProperty("error", out var error))
                return (error.ValueKind == JsonValueKind.String ? error.GetString() : error.TryGetProperty("message", out var m) ? m.GetString() : null) ?? payload;
        }
        catch (JsonException)
        {
        }

        // A body that is not JSON, or that has no "error" property, is cut to its first 500
        // characters.
        return payload.Length > 500 ? payload[..500] : payload;
    }
}
