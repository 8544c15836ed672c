/*
 * Tool-use turns over Ollama's native /api/chat. The adapter turns the provider-neutral transcript
 * into Ollama messages: tool calls ride on the assistant message with their arguments as an
 * object, each tool result is a "tool" message naming its tool, images go as bare base64 on the
 * message, and offered tools are sent as functions. ExecuteNativeToolChatAsync sends the turn and
 * hands back the open reply; OllamaNativeToolChat reads its newline-delimited JSON (a streamed
 * reply is many lines, a whole one a single line), joining text and reasoning and collecting the
 * tool calls until the line that says done. Failures come back on the response, not as exceptions.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Serialization;

namespace SydeTor.LlmRouting.Providers;

/// <summary>One tool-use turn as the driver sends it.</summary>
public sealed class LlmToolChatTurn
{
    public required string Model { get; init; }
    public required ChatToolUseRequest Request { get; init; }

    /// <summary>Execution settings: generation options and the reserved request controls.</summary>
    public Dictionary<string, object>? Settings { get; init; }

    /// <summary>When set, the turn may only run on the node at this endpoint.</summary>
    public string? RequiredEndpoint { get; init; }

    /// <summary>The turn carries text that must not be echoed into errors or logs.</summary>
    public bool InertText { get; init; }

    /// <summary>All the text the prompt is built from, for sizing its context window.</summary>
    public string SizingText { get; init; } = "";

    public int ImageCount { get; init; }
    public bool Stream { get; init; } = true;
    public LlmPrivacyClass Privacy { get; init; }
    public string? ExpectedArtifactDigest { get; init; }
}

/// <summary>An open /api/chat reply; it owns the client and the response and disposes both.</summary>
public sealed class OllamaNativeToolChat(HttpClient http, HttpResponseMessage response) : IDisposable
{
    public HttpResponseMessage Response { get; } = response;

    /// <summary>Reads the reply to its end: text, reasoning, tool calls, stop reason and token counts.</summary>
    public async Task<ChatToolUseResponse> ReadAsync(string providerName, string model, CancellationToken ct)
    {
        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        var calls = new List<ToolUsePart>();
        OllamaChatResponse? final = null;
        string? reportedModel = null;
        await using var stream = await Response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var frame = JsonSerializer.Deserialize<OllamaChatResponse>(line, SwarmJsonOptions.ExternalApi);
            if (frame is null) continue;
            if (!string.IsNullOrEmpty(frame.Error))
                return Failure(providerName, model, $"Ollama failed while answering: {frame.Error}");
            reportedModel ??= frame.Model;
            text.Append(frame.Message?.Content);
            reasoning.Append(frame.Message?.Thinking);
            foreach (var call in frame.Message?.ToolCalls ?? [])
                calls.Add(new ToolUsePart(
                    string.IsNullOrWhiteSpace(call.Id) ? "call_" + Guid.NewGuid().ToString("N") : call.Id,
                    call.Function.Name,
                    Arguments(call.Function.Arguments)));
            if (frame.Done)
            {
                final = frame;
                break;
            }
        }

        if (final is null)
            return Failure(providerName, model, "Ollama closed the reply before it was done.");

        var parts = new List<ChatContentPart>();
        if (reasoning.Length > 0) parts.Add(new ReasoningPart(reasoning.ToString()));
        if (text.Length > 0) parts.Add(new TextPart(text.ToString()));
        parts.AddRange(calls);
        return new ChatToolUseResponse
        {
            Success = true,
            Provider = providerName,
            Model = model,
            ReportedModel = reportedModel,
            Text = text.Length > 0 ? text.ToString() : null,
            ToolCalls = calls,
            OrderedParts = parts,
            StopReason = calls.Count > 0 ? ChatStopReason.ToolUse
                : final.DoneReason == "length" ? ChatStopReason.MaxTokens
                : ChatStopReason.EndTurn,
            Usage = final.PromptEvalCount is { } input && final.EvalCount is { } output ? new ChatUsage(input, output) : null
        };
    }

    /// <summary>Arguments come as an object, or from some builds as a JSON string holding one.</summary>
    private static JsonObject Arguments(JsonNode? arguments) => arguments switch
    {
        JsonObject value => (JsonObject)value.DeepClone(),
        JsonValue value when value.TryGetValue<string>(out var json) && !string.IsNullOrWhiteSpace(json)
            => JsonNode.Parse(json) as JsonObject ?? [],
        _ => []
    };

    internal static ChatToolUseResponse Failure(string providerName, string model, string error) => new()
    {
        Success = false,
        Error = error,
        Provider = providerName,
        Model = model,
        StopReason = ChatStopReason.Error
    };

    public void Dispose()
    {
        Response.Dispose();
        http.Dispose();
    }
}

public partial class OllamaLlmProvider
{
    private IToolUseProvider? _toolUse;

    /// <summary>Tool-use turns against the same servers, built on first use.</summary>
    public IToolUseProvider? ToolUseProvider => _toolUse ??= new OllamaToolUse(this);

    /// <summary>The Ollama request for a turn and the JSON body that is sent for it.</summary>
    private (OllamaChatRequest Request, JsonObject Payload) BuildNativeToolChat(LlmToolChatTurn turn, int? windowTokens)
    {
        var source = turn.Request;
        var request = new OllamaChatRequest { Model = turn.Model, Stream = turn.Stream };
        if (!string.IsNullOrWhiteSpace(source.SystemPrompt))
            request.Messages.Add(new OllamaMessage { Role = "system", Content = source.SystemPrompt });

        // Tool results name the tool they answer, which Ollama reads from tool_name.
        var toolNames = source.Messages.SelectMany(m => m.Parts.OfType<ToolUsePart>()).GroupBy(call => call.Id).ToDictionary(g => g.Key, g => g.First().Name);
        foreach (var message in source.Messages)
        {
            foreach (var result in message.Parts.OfType<ToolResultPart>())
                request.Messages.Add(new OllamaMessage
                {
                    Role = "tool",
                    Content = result.Content,
                    ToolName = toolNames.GetValueOrDefault(result.ToolUseId)
                });
            if (message.Role == ChatRole.Tool) continue;

            var text = string.Concat(message.Parts.OfType<TextPart>().Select(p => p.Text));
            var images = message.Parts.OfType<ImagePart>().Select(p => p.Base64Data).ToList();
            var calls = message.Parts.OfType<ToolUsePart>().ToList();
            if (text.Length == 0 && images.Count == 0 && calls.Count == 0) continue;
            request.Messages.Add(new OllamaMessage
            {
                Role = message.Role switch { ChatRole.Assistant => "assistant", ChatRole.System => "system", _ => "user" },
                Content = text,
                Images = images.Count > 0 ? images : null,
                ToolCalls = calls.Count > 0
                    ? [.. calls.Select(call => new OllamaToolCall { Function = new OllamaToolCallFunction { Name = call.Name, Arguments = call.Input.DeepClone() } })]
                    : null
            });
        }

        if (!source.DisableToolCalls && source.Tools.Count > 0)
            request.Tools = [.. source.Tools.Select(tool => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = tool.InputSchema.DeepClone()
                }
            })];

        ApplyExecutionSettings(request, turn.Settings);
        ApplyContextWindow(request, windowTokens);
        return (request, JsonSerializer.SerializeToNode(request) as JsonObject ?? []);
    }

    /// <summary>The turn a tool-use request becomes: its settings, controls and the text its window is sized for.</summary>
    private static LlmToolChatTurn CreateToolChatTurn(ChatToolUseRequest request)
    {
        var options = request.Options;
        var settings = new Dictionary<string, object>();
        if (options?.ExecutionSettings is { } supplied)
            foreach (var (key, value) in supplied)
                if (value is not null) settings[key] = value;
        var maxTokens = options?.GenerationParameters?.MaxOutputTokens ?? options?.MaxTokens;
        if (maxTokens is > 0 && options?.SuppressOutputTokenLimit != true) settings["num_predict"] = maxTokens.Value;
        if ((options?.GenerationParameters?.Temperature ?? options?.Temperature) is { } temperature) settings["temperature"] = temperature;
        if (options?.GenerationParameters?.Reasoning == LlmReasoningMode.Disabled) settings["think"] = false;
        if (options?.RequestControl is { } control)
            LlmProviderWireControls.Apply(settings, control, supportsPhysicalRequestBudget: true);

        var sizing = new StringBuilder(request.SystemPrompt);
        foreach (var part in request.Messages.SelectMany(m => m.Parts))
            sizing.Append(part switch
            {
                TextPart text => text.Text,
                ToolResultPart result => result.Content,
                ToolUsePart call => call.Input.ToJsonString(),
                _ => ""
            });
        foreach (var tool in request.Tools)
            sizing.Append(tool.Name).Append(tool.Description).Append(tool.InputSchema.ToJsonString());

        return new LlmToolChatTurn
        {
            Model = request.Model,
            Request = request,
            Settings = settings,
            InertText = request.RequireInertTextTransport,
            SizingText = sizing.ToString(),
            ImageCount = request.Messages.Sum(m => m.Parts.OfType<ImagePart>().Count()),
            Privacy = options?.RequestControl?.PrivacyClass is { } privacy && privacy != LlmPrivacyClass.Unspecified
                ? privacy
                : options?.PrivacyClass ?? LlmPrivacyClass.Unspecified,
            ExpectedArtifactDigest = options?.RequestControl?.ExpectedArtifactDigest
        };
    }

    private sealed class OllamaToolUse(OllamaLlmProvider provider) : IToolUseProvider
    {
        public string ProviderName => provider.ProviderName;

        public async Task<ChatToolUseResponse> ChatAsync(ChatToolUseRequest request, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(request);
            try
            {
                using var chat = await provider.ExecuteNativeToolChatAsync(CreateToolChatTurn(request), ct).ConfigureAwait(false);
                return await chat.ReadAsync(ProviderName, request.Model, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or IOException or OperationCanceledException)
            {
                return OllamaNativeToolChat.Failure(ProviderName, request.Model, ex.Message);
            }
        }

        /// <summary>Yields no progress events; the caller reads the result of the finished turn from ChatAsync.</summary>
        public async IAsyncEnumerable<ToolUseStreamEvent> StreamAsync(ChatToolUseRequest request, [EnumeratorCancellation] CancellationToken ct)
        {
            await ChatAsync(request, ct).ConfigureAwait(false);
            yield break;
        }
    }
}
