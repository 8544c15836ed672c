using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Catalog;
using SydeTor.Chat;

namespace SydeTor.Vibes.Internal;

/// <summary>
/// How the Vibes assistant jobs talk to the model router: a question answered with JSON of a given
/// shape (the shape goes into the prompt as a JSON Schema), and a tool-use loop over
/// <see cref="ToolDescriptor"/>s that runs the tools the model calls until it answers in words.
/// </summary>
internal static class VibeAssistantCalls
{
    /// <summary>Web names (camelCase, any case accepted) and enums as strings, as the router reads typed replies.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Longest tool result handed back to the model.</summary>
    private const int MaxToolResultChars = 16_000;

    /// <summary>The instruction that asks for one JSON object of <paramref name="schema"/>.</summary>
    internal static string JsonContract(string schema) =>
        "Reply with one JSON object and nothing else. It must match this JSON Schema:\n" + schema + "\n";

    /// <summary>
    /// Asks <paramref name="prompt"/> and reads the reply as <typeparamref name="T"/>. Images go with the prompt as one
    /// message through the tool-use route (which carries images); without images the router's typed JSON call is used.
    /// A reply that is not the JSON asked for throws <see cref="JsonException"/>.
    /// </summary>
    internal static async Task<T?> AskJsonAsync<T>(ILlmRouter router, string functionType, string prompt,
        IReadOnlyList<ChatImageAttachment>? images, CancellationToken ct) where T : class
    {
        if (images is not { Count: > 0 })
        {
            return await router.GenerateResponseAsync<T>(functionType, prompt,
                new LlmRouterOptions { SourceType = functionType, RequestCancellationToken = ct }).WaitAsync(ct).ConfigureAwait(false);
        }

        var response = await router.ChatWithToolsAsync(functionType, new ChatToolUseRequest
        {
            Messages = [new ChatMessage(ChatRole.User, [new TextPart(prompt), .. images.Select(i => (ChatContentPart)new ImagePart(i.Base64Data, i.MediaType))])],
            DisableToolCalls = true,
            Options = new LlmRouterOptions { SourceType = functionType, RequiresVision = true },
        }, ct).ConfigureAwait(false);
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "The assistant did not answer.");
        return ReadJson<T>(response.Text);
    }

    /// <summary>The first JSON object in <paramref name="text"/> (fences and words around it are skipped).</summary>
    internal static T? ReadJson<T>(string? text) where T : class
    {
        var start = text?.IndexOf('{') ?? -1;
        var end = text?.LastIndexOf('}') ?? -1;
        if (start < 0 || end < start) throw new JsonException("The reply holds no JSON object.");
        return JsonSerializer.Deserialize<T>(text![start..(end + 1)], Json);
    }

    /// <summary>What a tool loop ended with: its final words (or the last words before it stopped), and one log line per step.</summary>
    internal sealed record LoopOutcome(bool Finished, string Text, IReadOnlyList<string> Log);

    /// <summary>
    /// Sends <paramref name="transcript"/> with the tools, runs every tool the model calls and sends the results back,
    /// until the model answers without a tool call or <paramref name="maxSteps"/> model calls were made. Messages the loop
    /// adds are appended to <paramref name="transcript"/>. A failed model call throws.
    /// </summary>
    internal static async Task<LoopOutcome> RunToolsAsync(ILlmRouter router, string functionType, string systemPrompt,
        List<ChatMessage> transcript, IReadOnlyList<ToolDescriptor> tools, LlmRouterOptions options, int maxSteps,
        Action<ToolDescriptor>? onTool, CancellationToken ct)
    {
        // Tool ids are dotted; providers take letters, digits, '_' and '-' only, and the dispatch policy maps the name back.
        var definitions = tools.Select(t => new ChatToolDefinition(t.ToolId.Replace('.', '_'), t.Description, t.InputSchema)).ToList();
        var log = new List<string>();
        var text = string.Empty;
        for (var step = 0; step < maxSteps; step++)
        {
            var response = await router.ChatWithToolsAsync(functionType, new ChatToolUseRequest
            {
                SystemPrompt = systemPrompt,
                Messages = [.. transcript],
                Tools = definitions,
                Options = options.Clone(),
            }, ct).ConfigureAwait(false);
            if (!response.Success) throw new InvalidOperationException(response.Error ?? "The model call failed.");

            text = response.Text ?? string.Concat(response.OrderedParts.OfType<TextPart>().Select(p => p.Text));
            IReadOnlyList<ChatContentPart> parts = response.OrderedParts.Count > 0
                ? response.OrderedParts
                : [.. string.IsNullOrEmpty(text) ? [] : new ChatContentPart[] { new TextPart(text) }, .. response.ToolCalls];
            transcript.Add(new ChatMessage(ChatRole.Assistant, parts));
            if (response.ToolCalls.Count == 0) return new LoopOutcome(true, text.Trim(), log);

            var results = new List<ChatContentPart>();
            foreach (var call in response.ToolCalls)
            {
                var tool = ToolDispatchPolicy.Resolve(tools, call.Name);
                var (content, isError) = tool is null
                    ? ($"Unknown tool '{call.Name}'. Use only the tools offered.", true)
                    : await InvokeAsync(tool, call.Input ?? new JsonObject(), onTool, ct).ConfigureAwait(false);
                log.Add($"{(isError ? "✗" : "→")} {tool?.ToolId ?? call.Name}: {Shorten(content, 200)}");
                results.Add(new ToolResultPart(call.Id, content, isError));
            }
            transcript.Add(new ChatMessage(ChatRole.Tool, results));
        }
        return new LoopOutcome(false, text.Trim(), log);
    }

    private static async Task<(string Content, bool IsError)> InvokeAsync(ToolDescriptor tool, JsonObject input, Action<ToolDescriptor>? onTool, CancellationToken ct)
    {
        object typed;
        try
        {
            typed = ToolDispatchPolicy.DeserializeValidated(input, tool, Json);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return ($"The arguments for {tool.ToolId} are invalid: {ex.Message}", true);
        }

        onTool?.Invoke(tool);
        try
        {
            var result = await tool.Invoke(typed, ct).ConfigureAwait(false);
            var content = result as string ?? JsonSerializer.Serialize(result, result.GetType(), Json);
            return (Shorten(content, MaxToolResultChars), false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return ($"{tool.ToolId} failed: {ex.Message}", true);
        }
    }

    internal static string Shorten(string text, int max) => text.Length <= max ? text : text[..max] + "…";
}
