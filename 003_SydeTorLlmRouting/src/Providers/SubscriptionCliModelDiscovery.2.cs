/*
 * Runs a line-delimited JSON exchange with a subscription CLI over its standard streams to fetch
 * its model catalog, then pulls prefixed model identifiers out of the captured text. ExchangeAsync
 * writes requests and keeps every character it reads until the output stream ends. Closing input
 * is how it signals that it has no more requests. Parse then rereads that retained text line by
 * line. Both methods need the same protocol value, because each protocol expects a different
 * response shape.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace SydeTor.LlmRouting.Providers;

/// <summary>Discovers live model identifiers exposed by installed subscription CLIs.</summary>
internal static class SubscriptionCliModelDiscovery
{
    /// <summary>
    /// Flushing after each line makes sure the CLI receives the request before the caller waits on
    /// output.
    /// </summary>
    private static async Task SendAsync(StreamWriter input, object message, CancellationToken ct)
    {
        await input.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), ct).ConfigureAwait(false);
        await input.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// AppServerV1 opens with an id 1 initialize call, and every other protocol opens with a
    /// control_request. The limit caps the total number of characters retained.
    /// </summary>
    internal static async Task<SubscriptionCliBoundedTextCapture> ExchangeAsync(
        StreamReader output, StreamWriter input, SubscriptionCliCatalogProtocol protocol,
        int limit, CancellationToken ct)
    {
        var retained = new StringBuilder();
        var line = new StringBuilder();
        var characters = new char[4096];
        // Id 1 is used by the initialize request, so model/list requests are numbered from 2
        // upward.
        var nextId = 2;
        await SendAsync(input, protocol != SubscriptionCliCatalogProtocol.AppServerV1
            ? new
            {
                type = "control_request",
                request_id = "catalog",
                request = new { subtype = "initialize", hooks = new { }, sdkMcpServers = Array.Empty<object>() }
            }
            : new
            {
                id = 1,
                method = "initialize",
                @params = new { clientInfo = new { name = "swarmcode_catalog", version = "1.0" } }
            }, ct);

        while (await output.ReadAsync(characters.AsMemory(), ct).ConfigureAwait(false) is var count and > 0)
        {
            // The check runs before appending. For example, with a limit of 10000, 8000 characters
            // retained and a 4096-character read, the call throws instead of truncating.
            if (retained.Length + count > limit) throw new InvalidDataException("The CLI catalog response exceeds the process output buffer.");
            retained.Append(characters, 0, count);
            for (var i = 0; i < count; i++)
            {
                // The line buffer persists across reads, so a JSON line split between two chunks
                // is parsed only once its newline arrives. Trailing text with no newline is
                // retained but never parsed here.
                if (characters[i] != '\n') { line.Append(characters[i]); continue; }
                var text = line.ToString().Trim(); line.Clear();
                if (text.Length == 0) continue;
                // A malformed line throws here, whereas Parse skips it.
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                if (protocol == SubscriptionCliCatalogProtocol.ClaudeInitialize)
                {
                    // ClaudeInitialize needs nothing after the control_response, so closing input
                    // ends the exchange.
                    if (root.TryGetProperty("type", out var kind) && kind.GetString() == "control_response") input.Close();
                    continue;
                }
                if (!root.TryGetProperty("id", out var identifier) || identifier.ValueKind != JsonValueKind.Number) continue;
                // Any error reply closes input and stops further requests.
                if (root.TryGetProperty("error", out _)) { input.Close(); continue; }
                if (identifier.GetInt32() == 1)
                {
                    await SendAsync(input, new { method = "initialized" }, ct);
                    await SendAsync(input, new { id = nextId++, method = "model/list", @params = new { } }, ct);
                }
                else if (root.TryGetProperty("result", out var result))
                {
                    // A non-empty nextCursor requests the next page under a fresh id. A missing or
                    // empty cursor ends paging.
                    if (result.TryGetProperty("nextCursor", out var cursor) && cursor.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(cursor.GetString()))
                        await SendAsync(input, new { id = nextId++, method = "model/list", @params = new { cursor = cursor.GetString() } }, ct);
                    else input.Close();
                }
            }
        }
        return new SubscriptionCliBoundedTextCapture(retained.ToString(), false);
    }

    private static JsonDocument? TryParseLine(string line)
    {
        try { return JsonDocument.Parse(line); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Each identifier becomes prefix plus ":" plus the model name. Case-insensitive duplicates are
    /// dropped and the first spelling is kept, so "Alpha" then "alpha" under prefix x yields only
    /// "x:Alpha".
    /// </summary>
    internal static List<string> Parse(string output, SubscriptionCliCatalogProtocol protocol, string prefix)
    {
        var identifiers = new List<string>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            using var document = TryParseLine(line);
            if (document is null) continue;
            JsonElement models;
            if (protocol == SubscriptionCliCatalogProtocol.AppServerV1)
            {
                if (!document.RootElement.TryGetProperty("result", out var result) || !result.TryGetProperty("data", out models)) continue;
            }
            else if (!document.RootElement.TryGetProperty("response", out var envelope) ||
                     !envelope.TryGetProperty("response", out var payload) ||
                     !payload.TryGetProperty("models", out models)) continue;

            // EnumerateArray throws if models holds anything other than a JSON array.
            foreach (var model in models.EnumerateArray())
            {
                if (model.TryGetProperty(protocol == SubscriptionCliCatalogProtocol.AppServerV1 ? "model" : "value", out var value))
                {
                    var identifier = value.GetString();
                    // Null and empty names are skipped.
                    if (identifier is { Length: > 0 }) identifiers.Add(prefix + ":" + identifier);
                }
            }
        }
        return identifiers.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
