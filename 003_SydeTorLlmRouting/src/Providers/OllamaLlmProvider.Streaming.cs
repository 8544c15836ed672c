/*
 * Reading Ollama's streamed /api/chat reply. The request waits only for the headers, under its own
 * headers timeout (a cold model load can take minutes, so the client's timeout does not apply);
 * the body is newline-delimited JSON, one object per line, whose message pieces are joined until
 * a line says done, which also carries the token counts and timings. A line with an error ends
 * the read as a failed request. When the request asked for JSON and the model keeps sending
 * whitespace after a complete JSON value, the read stops rather than waiting for the reply limit.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.Serialization;

namespace SydeTor.LlmRouting.Providers;

/// <summary>The runtime did not start answering within the headers timeout; the request is not retried.</summary>
public sealed class OllamaHeadersTimeoutException(string message) : TimeoutException(message);

public partial class OllamaLlmProvider
{
    /// <summary>Whitespace-only pieces tolerated after a complete JSON answer before the read stops.</summary>
    private const int MaxTrailingJsonWhitespacePieces = 32;

    private static async Task<HttpResponseMessage> SendStreamingChatHeadersAsync(
        HttpClient client, HttpRequestMessage request, int headersTimeoutSeconds, string model, CancellationToken ct)
    {
        client.Timeout = Timeout.InfiniteTimeSpan;
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headers.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, headersTimeoutSeconds)));
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && headers.IsCancellationRequested)
        {
            throw new OllamaHeadersTimeoutException($"Ollama did not start answering '{model}' within {headersTimeoutSeconds} s.");
        }
    }

    /// <summary>
    /// The joined answer and reasoning, the closing line (null when none arrived) and whether the
    /// stream ended with that line. Each answer piece goes to onChunk as it arrives.
    /// </summary>
    private async Task<(string Content, string? ReasoningContent, OllamaChatResponse? FinalResponse, bool StreamClosedByDoneFrame)> ReadStreamingResponseAsync(
        HttpResponseMessage response, OllamaNodeState node, CancellationToken ct, bool jsonFormat, Func<string, Task>? onChunk = null)
    {
        var content = new StringBuilder();
        var reasoning = new StringBuilder();
        var trailingWhitespace = 0;
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            OllamaChatResponse? frame;
            try
            {
                frame = JsonSerializer.Deserialize<OllamaChatResponse>(line, SwarmJsonOptions.ExternalApi);
            }
            catch (JsonException)
            {
                _logger.LogDebug("Skipping an unreadable stream line from Ollama on {Node}", node.Name);
                continue;
            }

            if (frame is null) continue;
            if (!string.IsNullOrEmpty(frame.Error))
                throw new HttpRequestException($"Ollama on {node.Name} failed while streaming: {frame.Error}");
            if (frame.Message?.Thinking is { Length: > 0 } thought)
                reasoning.Append(thought);
            if (frame.Message?.Content is { Length: > 0 } piece)
            {
                if (jsonFormat && string.IsNullOrWhiteSpace(piece) && IsCompleteJson(content.ToString()))
                {
                    if (++trailingWhitespace >= MaxTrailingJsonWhitespacePieces)
                    {
                        _logger.LogWarning("Ollama on {Node} kept sending whitespace after a complete JSON answer; the stream was closed", node.Name);
                        break;
                    }
                }
                else
                {
                    trailingWhitespace = 0;
                    content.Append(piece);
                    if (onChunk is not null)
                        await onChunk(piece).ConfigureAwait(false);
                }
            }

            if (frame.Done)
                return (content.ToString(), reasoning.Length > 0 ? reasoning.ToString() : null, frame, true);
        }

        return (content.ToString(), reasoning.Length > 0 ? reasoning.ToString() : null, null, false);
    }
}
